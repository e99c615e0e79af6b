using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Roles;
using Models.Db.Users;
using Models.VM;
using Shared.Constant;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    public class RoleService(AppDbContext db, RoleManager<UserRoles> roleManager) : IRoleService
    {
        private static RoleVM ToVM(UserRoles role) => new()
        {
            Id = role.Id,
            Name = role.DisplayName ?? role.Name,
            RoleAccess = role.Name == RolesName.Admin
                ? RoleAccesses.Permissions.Select(x => new RoleAccessVM { Module = x, IsView = true, IsAdd = true, IsEdit = true, IsDelete = true }).ToList()
                : role.Accesses.Select(x => new RoleAccessVM { Module = x.Module, IsView = x.IsView, IsAdd = x.IsAdd, IsEdit = x.IsEdit, IsDelete = x.IsDelete }).ToList()
        };

        private static List<RoleAccess> ToAccesses(RoleVM vm) =>
            (vm.RoleAccess ?? new()).Select(x => new RoleAccess { Module = x.Module, IsView = x.IsView, IsAdd = x.IsAdd, IsEdit = x.IsEdit, IsDelete = x.IsDelete }).ToList();

        private IQueryable<UserRoles> TenantRoles(Guid tenantId) => db.Roles.Include(x => x.Accesses).Where(x => x.TenantId == tenantId);

        public async Task<List<RoleVM>> GetAll(Guid tenantId) =>
            (await TenantRoles(tenantId).OrderBy(x => x.DisplayName).ToListAsync()).Select(ToVM).ToList();

        public Task<PagedResult<object>> GetAll(Guid tenantId, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = TenantRoles(tenantId);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm))
                query = query.Where(x => x.DisplayName!.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x =>
            {
                var vm = ToVM(x);
                return (object)new { vm.Id, vm.Name, vm.RoleAccess, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) };
            });
        }

        public bool IsExist(string name, Guid tenantId) =>
            db.Roles.Any(x => x.TenantId == tenantId && x.DisplayName!.ToLower() == name.Trim().ToLower());

        public async Task<bool> AddRole(RoleVM vm, Guid tenantId, string userId)
        {
            var role = new UserRoles { Name = Guid.NewGuid().ToString(), DisplayName = vm.Name!.Trim(), TenantId = tenantId, Accesses = ToAccesses(vm) };
            return (await roleManager.CreateAsync(role)).Succeeded;
        }

        public async Task<bool> UpdateRole(string id, RoleVM vm, Guid tenantId)
        {
            var role = await TenantRoles(tenantId).FirstOrDefaultAsync(x => x.Id == id);
            if (role is null) return false;
            role.DisplayName = vm.Name!.Trim();
            db.RoleAccesses.RemoveRange(role.Accesses);
            role.Accesses = ToAccesses(vm);
            return await db.SaveChangesAsync() > 0;
        }

        public async Task<bool> DeleteRole(string[] ids, Guid tenantId)
        {
            db.Roles.RemoveRange(await TenantRoles(tenantId).Where(x => ids.Contains(x.Id)).ToListAsync());
            return await db.SaveChangesAsync() > 0;
        }

        public Task<UserRoles?> GetRoleNameById(string id, Guid tenantId) =>
            db.Roles.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);

        public Task<UserRoles?> GetByName(string name) => db.Roles.FirstOrDefaultAsync(x => x.Name == name);

        public async Task<List<RoleVM>> GetUserRolesAndAccess(Guid tenantId, ApplicationUser user)
        {
            var roleIds = db.UserRoles.Where(x => x.UserId == user.Id).Select(x => x.RoleId);
            var roles = await db.Roles.Include(x => x.Accesses).Where(x => roleIds.Contains(x.Id) && (x.TenantId == null || x.TenantId == tenantId)).ToListAsync();
            return roles.Select(ToVM).ToList();
        }
    }
}
