using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Templates;
using Models.VM;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    /// <summary>
    /// Categories and templates are scoped by tenant and workspace, except the by-id category
    /// lookup and the update and activate calls that take only a tenant.
    /// </summary>
    public class TemplateService(AppDbContext db) : ITemplateService
    {
        private IQueryable<TemplateCategory> Categories(Guid tenantId, long workspaceId) => db.TemplateCategories.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId);

        /// <summary>
        /// Reply types are always included. A categoryId of 0 means all categories. Only templates
        /// of the given type are returned.
        /// </summary>
        private IQueryable<Template> Templates(Guid tenantId, long workspaceId, int templateType, long categoryId = 0) =>
            db.Templates.Include(x => x.ReplyTypes).Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId && x.TemplateType == templateType && (categoryId == 0 || x.CategoryId == categoryId));

        /// <summary>
        /// This returns true whenever saving completes, even if nothing changed, because a change
        /// count is never negative.
        /// </summary>
        private async Task<bool> Save() => await db.SaveChangesAsync() >= 0;

        public Task<PagedResult<object>> GetAllTemplateCategory(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Categories(tenantId, workspaceId);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm)) query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Name, x.IsActive, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) });
        }

        public async Task<List<object>> GetAllTemplateCategoryDDL(Guid tenantId, long workspaceId) =>
            await Categories(tenantId, workspaceId).Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => (object)new { x.Id, x.Name }).ToListAsync();

        /// <summary>
        /// The entity itself is returned, checked by tenant only.
        /// </summary>
        public async Task<object?> GetTemplateCategoryById(Guid tenantId, int id) => await db.TemplateCategories.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);

        public void CheckDuplicateCategory(Guid tenantId, long workspaceId, string name, int id = 0)
        {
            if (Categories(tenantId, workspaceId).Any(x => x.Id != id && x.Name.ToLower() == name.Trim().ToLower()))
                throw new Exception("Template category already exists");
        }

        public async Task<int> AddTemplateCategory(Guid tenantId, TemplateCategoryVM vm)
        {
            var category = new TemplateCategory { TenantId = tenantId, WorkspaceId = vm.WorkspaceId, Name = vm.Name.Trim() };
            db.TemplateCategories.Add(category);
            await db.SaveChangesAsync();
            return category.Id;
        }

        /// <summary>
        /// Runs in the database. It returns false when no category in this tenant and workspace has
        /// the id. The name is stored trimmed.
        /// </summary>
        public async Task<bool> UpdateTemplateCategory(Guid tenantId, int id, TemplateCategoryVM vm) =>
            await Categories(tenantId, vm.WorkspaceId).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, vm.Name.Trim())) > 0;

        public async Task<bool> DeleteTemplateCategory(Guid tenantId, long workspaceId, int[] ids) =>
            await Categories(tenantId, workspaceId).Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync() > 0;

        public async Task<bool> MakeActiveCategory(Guid tenantId, long workspaceId, int id, bool isActive) =>
            await Categories(tenantId, workspaceId).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;

        public List<object> GetAllTemplateDDL(Guid tenantId, long workspaceId, int templateType, long categoryId) =>
            Templates(tenantId, workspaceId, templateType, categoryId).Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => (object)new { x.Id, x.Name }).ToList();

        public async Task<List<object>> GetAllTemplateWithReplyTypes(Guid tenantId, long workspaceId, int templateType, long categoryId) =>
            await Templates(tenantId, workspaceId, templateType, categoryId).Where(x => x.IsActive).OrderBy(x => x.Name)
                .Select(x => (object)new { x.Id, x.Name, ReplyTypes = x.ReplyTypes.Select(r => new { r.Id, r.Name }) }).ToListAsync();

        public Task<PagedResult<object>> GetAllTemplate(Guid tenantId, long workspaceId, int templateType, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Templates(tenantId, workspaceId, templateType);
            if (!string.IsNullOrWhiteSpace(page.SearchTerm))
                query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()) || x.Subject!.ToLower().Contains(page.SearchTerm.ToLower()));
            // Reply types are returned as the loaded entities, not projected.
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Name, x.Subject, x.CategoryId, x.IsActive, x.ReplyTypes, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) });
        }

        public object? GetTemplateById(long id, Guid tenantId, long workspaceId, int templateType) =>
            Templates(tenantId, workspaceId, templateType).FirstOrDefault(x => x.Id == id);

        /// <summary>
        /// Reply types are synced with the view model. Stored ones absent from it are removed,
        /// matching ids are renamed, and the rest are added as new. Example: stored {1 "Yes", 2
        /// "No"} with request [{1 "Yes!"}, {0 "Maybe"}] removes 2, renames 1, and adds "Maybe".
        /// </summary>
        private static void Fill(Template template, TemplateVM vm)
        {
            template.CategoryId = vm.CategoryId;
            template.TemplateType = vm.TemplateType;
            template.Name = vm.Name.Trim();
            template.Subject = vm.Subject;
            template.Body = vm.Body;
            // Removal has to come before the loop. Run afterwards, it would drop freshly added
            // entries (id 0) whenever the request holds no id-0 entry.
            template.ReplyTypes.RemoveAll(x => vm.ReplyTypes.All(r => r.Id != x.Id));
            foreach (var reply in vm.ReplyTypes)
            {
                // The id != 0 guard stops an unsaved entry from matching a request entry with id
                // 0, so each id-0 entry adds its own reply type.
                var replyType = template.ReplyTypes.FirstOrDefault(x => x.Id != 0 && x.Id == reply.Id);
                if (replyType is null) template.ReplyTypes.Add(replyType = new TemplateReplyType());
                replyType.Name = reply.Name;
            }
        }

        public async Task<long> AddTemplate(Guid tenantId, TemplateVM vm)
        {
            var template = new Template { TenantId = tenantId, WorkspaceId = vm.WorkspaceId };
            Fill(template, vm);
            db.Templates.Add(template);
            await db.SaveChangesAsync();
            return template.Id;
        }

        public async Task<bool> UpdateTemplate(Guid tenantId, long id, TemplateVM vm)
        {
            // Reply types must be loaded here, or Fill's removal would see an empty collection and
            // delete nothing.
            var template = await db.Templates.Include(x => x.ReplyTypes).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
            if (template is null) return false;
            Fill(template, vm);
            return await Save();
        }

        public async Task<bool> DeleteTemplate(Guid tenantId, long workspaceId, long[] ids) =>
            await db.Templates.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId && ids.Contains(x.Id)).ExecuteDeleteAsync() > 0;

        public async Task<bool> MarkTemplateActive(Guid tenantId, long id, bool isActive) =>
            await db.Templates.Where(x => x.TenantId == tenantId && x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;
    }
}
