using System.Security.Cryptography;
using DataAccess;
using DataAccess.Repository.Workspace;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Workspaces;
using Models.VM;
using Shared.Constant;

namespace Infrastructure.Services.Implementation
{
    public class WorkspaceService(WorkspaceRepository repository, AppDbContext db) : IWorkspaceService
    {
        private static string NewCode() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();

        private IQueryable<Workspace> Usable(Guid tenantId, string userId, bool isAdmin) =>
            repository.GetAll(tenantId).Where(x => x.IsActive && x.IsEmailVerified && (isAdmin || x.Members.Any(m => m.UserId == userId)));

        public async Task<List<object>> GetAll(Guid tenantId, string userId, bool isAdmin) =>
            await Usable(tenantId, userId, isAdmin).OrderBy(x => x.Name).Select(x => (object)new { x.Id, x.Name }).ToListAsync();

        public Task<PagedResult<object>> GetAll(Guid tenantId, SearchPage page)
        {
            var query = repository.GetAll(tenantId);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm))
                query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()) || x.Email.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Name, x.Email, x.IsEmailVerified, x.IsActive, x.CreatedAt, MembersId = x.Members.Select(m => m.UserId) });
        }

        public void CheckByEmail(string email, Guid tenantId, long workspaceId = 0)
        {
            if (repository.EmailExists(tenantId, email, workspaceId))
                throw new Exception("This email is already used by another workspace");
        }

        public async Task<(long, string)> Add(Guid tenantId, string userId, WorkspaceVM vm)
        {
            var workspace = new Workspace { TenantId = tenantId, Name = vm.Name, Email = vm.Email, VerificationCode = NewCode(), CreatedBy = userId };
            workspace.Members.Add(new WorkspaceMember { UserId = userId });
            repository.Add(workspace);
            await repository.Save();
            return (workspace.Id, workspace.VerificationCode);
        }

        public async Task<(bool, string?)> Update(Guid tenantId, long workspaceId, WorkspaceVM vm)
        {
            var workspace = await repository.Get(tenantId, workspaceId);
            if (workspace is null) return (false, null);
            workspace.Name = vm.Name;
            string? code = null;
            if (!workspace.Email.Equals(vm.Email, StringComparison.OrdinalIgnoreCase))
            {
                workspace.Email = vm.Email;
                workspace.IsEmailVerified = false;
                workspace.VerificationCode = code = NewCode();
            }
            return (await repository.Save(), code);
        }

        public async Task<bool> Delete(Guid tenantId, long workspaceId)
        {
            var workspace = await repository.Get(tenantId, workspaceId);
            if (workspace is null) return false;
            repository.Remove(workspace);
            return await repository.Save();
        }

        public async Task<bool> MarkActive(Guid tenantId, long workspaceId, bool isActive)
        {
            var workspace = await repository.Get(tenantId, workspaceId);
            if (workspace is null) return false;
            workspace.IsActive = isActive;
            return await repository.Save();
        }

        public async Task SetUserActiveWorkspace(Guid tenantId, string userId)
        {
            var user = await db.Users.FindAsync(userId);
            if (user is null) return;
            var usable = Usable(tenantId, userId, user.ParentId == null);
            if (user.ActiveWorkspaceId is { } id && await usable.AnyAsync(x => x.Id == id)) return;
            user.ActiveWorkspaceId = await usable.OrderBy(x => x.Id).Select(x => (long?)x.Id).FirstOrDefaultAsync();
            await repository.Save();
        }

        public async Task<(bool, Workspace, List<string>)> AddMembers(string[] membersId, long workspaceId, Guid tenantId)
        {
            var workspace = await repository.Get(tenantId, workspaceId) ?? throw new Exception(ResponseText.SomethingGoesWrong);
            var added = await db.Users.Where(x => x.TenantId == tenantId && membersId.Contains(x.Id)).Select(x => x.Id).ToListAsync();
            added = added.Where(id => workspace.Members.All(m => m.UserId != id)).ToList();
            workspace.Members.AddRange(added.Select(id => new WorkspaceMember { UserId = id }));
            return (await repository.Save(), workspace, added);
        }

        public async Task<(bool, Workspace, string)> RemoveMembers(string memberId, long workspaceId, Guid tenantId)
        {
            var workspace = await repository.Get(tenantId, workspaceId) ?? throw new Exception(ResponseText.SomethingGoesWrong);
            var member = workspace.Members.FirstOrDefault(x => x.UserId == memberId);
            if (member is null) return (false, workspace, memberId);
            repository.RemoveMember(member);
            return (await repository.Save(), workspace, memberId);
        }

        public async Task<bool> EmailConfirmed(Guid tenantId, long workspaceId, string code, string name)
        {
            var workspace = await repository.Get(tenantId, workspaceId);
            if (workspace is null) return false;
            if (workspace.VerificationCode != code.Trim()) throw new Exception(ResponseText.CodeInValid);
            workspace.IsEmailVerified = true;
            workspace.VerificationCode = null;
            if (!string.IsNullOrWhiteSpace(name)) workspace.Name = name;
            return await repository.Save();
        }

        public async Task<Workspace?> ResendEmailVerification(Guid tenantId, long workspaceId)
        {
            var workspace = await repository.Get(tenantId, workspaceId);
            if (workspace is null) return null;
            workspace.VerificationCode = NewCode();
            await repository.Save();
            return workspace;
        }
    }
}
