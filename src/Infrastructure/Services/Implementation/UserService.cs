using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models.Db.Users;

namespace Infrastructure.Services.Implementation
{
    public class UserService(AppDbContext db) : IUserService
    {
        public ApplicationUser? GetUser(string userId) => db.Users.Include(x => x.Tenant).FirstOrDefault(x => x.Id == userId);

        public async Task<bool> UpdateActiveWorkspace(string userId, long workspaceId)
        {
            var user = await db.Users.FindAsync(userId);
            if (user is null || !await db.Workspaces.AnyAsync(x => x.Id == workspaceId && x.TenantId == user.TenantId)) return false;
            user.ActiveWorkspaceId = workspaceId;
            return await db.SaveChangesAsync() >= 0;
        }
    }
}
