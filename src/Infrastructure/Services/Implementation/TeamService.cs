using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Roles;
using Models.Db.Users;
using Shared.Constant;
using Shared.Constant.Enums;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    public class TeamService(AppDbContext db) : ITeamService
    {
        private IQueryable<ApplicationUser> Team(Guid tenantId, string userId) => db.Users.Where(x => x.TenantId == tenantId && x.Id != userId);

        public async Task<List<object>> GetAll(Guid tenantId, string userId) =>
            await Team(tenantId, userId).OrderBy(x => x.FirstName).Select(x => (object)new { x.Id, x.FirstName, x.LastName, x.Email }).ToListAsync();

        public async Task<PagedResult<object>> GetAll(Guid tenantId, string userId, UserManager<ApplicationUser> userManager, RoleManager<UserRoles> roleManager, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Team(tenantId, userId);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm))
            {
                var term = page.SearchTerm.ToLower();
                query = query.Where(x => (x.FirstName + " " + x.LastName).ToLower().Contains(term) || x.Email!.ToLower().Contains(term));
            }
            if (page.Status != 0) query = query.Where(x => x.Status == (UserStatus)page.Status);
            var result = await query.ToPagedAsync(page, x => x);
            var items = new List<object>();
            foreach (var user in result.Items)
            {
                var roleName = (await userManager.GetRolesAsync(user)).FirstOrDefault(x => x != RolesName.AdminStaff);
                var role = roleName is null ? null : await roleManager.FindByNameAsync(roleName);
                items.Add(new { user.Id, user.FirstName, user.LastName, user.Email, user.Status, RoleId = role?.Id, Role = role?.DisplayName, CreatedAt = DateFormatter.Format(user.CreatedAt, timezone, dateTimeFormat) });
            }
            return new PagedResult<object> { Items = items, TotalCount = result.TotalCount };
        }
    }
}
