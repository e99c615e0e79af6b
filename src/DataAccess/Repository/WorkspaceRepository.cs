using Microsoft.EntityFrameworkCore;
using Models.Db.Workspaces;
using WorkspaceEntity = Models.Db.Workspaces.Workspace;

namespace DataAccess.Repository.Workspace
{
    public class WorkspaceRepository(AppDbContext db)
    {
        public IQueryable<WorkspaceEntity> GetAll(Guid tenantId) => db.Workspaces.Include(x => x.Members).Where(x => x.TenantId == tenantId);

        public Task<WorkspaceEntity?> Get(Guid tenantId, long id) => GetAll(tenantId).FirstOrDefaultAsync(x => x.Id == id);

        public bool EmailExists(Guid tenantId, string email, long exceptId) =>
            db.Workspaces.Any(x => x.TenantId == tenantId && x.Id != exceptId && x.Email.ToLower() == email.ToLower());

        public void Add(WorkspaceEntity workspace) => db.Workspaces.Add(workspace);

        public void Remove(WorkspaceEntity workspace) => db.Workspaces.Remove(workspace);

        public void RemoveMember(WorkspaceMember member) => db.WorkspaceMembers.Remove(member);

        public async Task<bool> Save() => await db.SaveChangesAsync() >= 0;
    }
}
