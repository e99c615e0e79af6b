using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Campaigns;
using Models.Db.Contacts;
using Models.Db.Roles;
using Models.Db.Templates;
using Models.Db.Users;
using Models.Db.Workspaces;

namespace DataAccess
{
    public class AppDbContext(DbContextOptions<AppDbContext> options) : IdentityDbContext<ApplicationUser, UserRoles, string>(options)
    {
        public DbSet<Tenant> Tenants => Set<Tenant>();
        public DbSet<Setting> Settings => Set<Setting>();
        public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
        public DbSet<RoleAccess> RoleAccesses => Set<RoleAccess>();
        public DbSet<Workspace> Workspaces => Set<Workspace>();
        public DbSet<WorkspaceMember> WorkspaceMembers => Set<WorkspaceMember>();
        public DbSet<Contact> Contacts => Set<Contact>();
        public DbSet<ContactGroup> ContactGroups => Set<ContactGroup>();
        public DbSet<CustomField> CustomFields => Set<CustomField>();
        public DbSet<CustomFieldValue> CustomFieldValues => Set<CustomFieldValue>();
        public DbSet<Configuration> Configurations => Set<Configuration>();
        public DbSet<TemplateCategory> TemplateCategories => Set<TemplateCategory>();
        public DbSet<Template> Templates => Set<Template>();
        public DbSet<TemplateReplyType> TemplateReplyTypes => Set<TemplateReplyType>();
        public DbSet<Workflow> Workflows => Set<Workflow>();
        public DbSet<WorkflowNode> WorkflowNodes => Set<WorkflowNode>();
        public DbSet<CampaignCategory> CampaignCategories => Set<CampaignCategory>();
        public DbSet<Campaign> Campaigns => Set<Campaign>();
        public DbSet<CampaignReminder> CampaignReminders => Set<CampaignReminder>();
        public DbSet<CampaignReminderBackgroundJob> CampaignReminderBackgroundJobs => Set<CampaignReminderBackgroundJob>();
        public DbSet<CampaignResponse> CampaignResponses => Set<CampaignResponse>();

        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
            builder.Entity<Campaign>().HasMany(x => x.Groups).WithMany();
            builder.Entity<UserRoles>().HasMany(x => x.Accesses).WithOne().HasForeignKey(x => x.RoleId);
        }
    }

    public static class QueryExtensions
    {
        /// Orders (FilterBy 2: oldest first, otherwise newest first), pages and maps one list the same way for every service.
        public static async Task<PagedResult<TResult>> ToPagedAsync<T, TResult>(this IQueryable<T> query, SearchPage page, Func<T, TResult> map)
        {
            query = page.FilterBy == 2
                ? query.OrderBy(x => EF.Property<DateTime>(x!, "CreatedAt"))
                : query.OrderByDescending(x => EF.Property<DateTime>(x!, "CreatedAt"));
            var size = page.PageSize > 0 ? page.PageSize : 10;
            var items = await query.Skip((Math.Max(page.CurrentPage, 1) - 1) * size).Take(size).ToListAsync();
            return new PagedResult<TResult> { Items = items.Select(map).ToList(), TotalCount = await query.CountAsync() };
        }
    }
}
