using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Db.Campaigns;
using Models.VM;
using Shared.Constant.Enums;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    public class CampaignService(AppDbContext db) : ICampaignService
    {
        /// <summary>
        /// Every category and campaign query below starts from these filters, so tenant and
        /// workspace scoping lives in one place.
        /// </summary>
        private IQueryable<CampaignCategory> Categories(Guid tenantId, long workspaceId) => db.CampaignCategories.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId);

        private IQueryable<Campaign> Campaigns(Guid tenantId, long workspaceId) => db.Campaigns.Where(x => x.TenantId == tenantId && x.WorkspaceId == workspaceId);

        public async Task<List<object>> GetAllCategoryDDL(Guid tenantId, long workspaceId) =>
            await Categories(tenantId, workspaceId).Where(x => x.IsActive).OrderBy(x => x.Name).Select(x => (object)new { x.Id, x.Name }).ToListAsync();

        public Task<PagedResult<object>> GetAllCategory(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat)
        {
            var query = Categories(tenantId, workspaceId);
            // Both sides are lowercased, so the search ignores case.
            if (!string.IsNullOrWhiteSpace(page.SearchTerm)) query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()));
            return query.ToPagedAsync(page, x => (object)new { x.Id, x.Name, x.IsActive, CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat) });
        }

        public async Task<object?> GetCampaignsCategoryById(Guid tenantId, int id) => await db.CampaignCategories.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);

        public void CheckDuplicateCategory(Guid tenantId, long workspaceId, string name, int id = 0)
        {
            // The id excludes the record being updated. A new category has no id yet, so the
            // default 0 matches nothing. Names are stored trimmed, so comparing with the trimmed
            // input finds padded duplicates.
            if (Categories(tenantId, workspaceId).Any(x => x.Id != id && x.Name.ToLower() == name.Trim().ToLower()))
                throw new Exception("Campaign category already exists");
        }

        public async Task<int> AddCategory(Guid tenantId, long workspaceId, CampaignCategoryVM vm, string userId)
        {
            var category = new CampaignCategory { TenantId = tenantId, WorkspaceId = workspaceId, Name = vm.Name.Trim(), CreatedBy = userId };
            db.CampaignCategories.Add(category);
            await db.SaveChangesAsync();
            return category.Id;
        }

        public async Task<bool> UpdateCategory(Guid tenantId, long workspaceId, int id, CampaignCategoryVM vm) =>
            await Categories(tenantId, workspaceId).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.Name, vm.Name.Trim())) > 0;

        public async Task<bool> DeleteCategory(Guid tenantId, long workspaceId, int[] ids) =>
            await Categories(tenantId, workspaceId).Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync() > 0;

        public async Task<bool> MakeActiveCategory(Guid tenantId, long workspaceId, int id, bool isActive) =>
            await Categories(tenantId, workspaceId).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;

        public Task<PagedResult<object>> GetAllCampaign(Guid tenantId, long workspaceId, CampaignSearchPage page, string timezone, string dateTimeFormat)
        {
            // A CampaignTypeId or CategoryId of 0 turns that filter off.
            var query = Campaigns(tenantId, workspaceId).Where(x => (page.CampaignTypeId == 0 || x.CampaignTypeId == page.CampaignTypeId) && (page.CategoryId == 0 || x.CategoryId == page.CategoryId));
            if (!string.IsNullOrWhiteSpace(page.SearchTerm)) query = query.Where(x => x.Name.ToLower().Contains(page.SearchTerm.ToLower()));
            // Start and end dates are formatted as stored, with no timezone conversion. CreatedAt
            // goes through DateFormatter with the timezone.
            var format = string.IsNullOrEmpty(dateTimeFormat) ? DateFormatter.GetDefault() : dateTimeFormat;
            return query.ToPagedAsync(page, x => (object)new
            {
                x.Id, x.Name, x.CategoryId, x.CampaignTypeId, x.Status, x.IsActive,
                StartDateTime = x.StartDateTime.ToString(format), EndDateTime = x.EndDateTime.ToString(format),
                CreatedAt = DateFormatter.Format(x.CreatedAt, timezone, dateTimeFormat)
            });
        }

        public async Task<object?> GetCampaignById(Guid tenantId, long id) =>
            await db.Campaigns.Where(x => x.TenantId == tenantId && x.Id == id).Select(x => new
            {
                x.Id, x.WorkspaceId, x.CategoryId, x.CampaignTypeId, x.Name, x.StartDateTime, x.EndDateTime, x.Status, x.IsActive, x.TemplateId, x.WorkflowId,
                GroupIds = x.Groups.Select(g => g.Id), ReminderDates = x.Reminders.OrderBy(r => r.ReminderDate).Select(r => r.ReminderDate)
            }).FirstOrDefaultAsync();

        private async Task Fill(Campaign campaign, CampaignVM vm)
        {
            campaign.CategoryId = vm.CategoryId;
            campaign.CampaignTypeId = vm.CampaignTypeId;
            campaign.Name = vm.Name.Trim();
            campaign.StartDateTime = vm.StartDateTime;
            campaign.EndDateTime = vm.EndDateTime;
            campaign.TemplateId = vm.TemplateId;
            campaign.WorkflowId = vm.WorkflowId;
            // Only groups of the campaign's tenant are attached. Ids that are unknown or belong to
            // another tenant are dropped without error.
            campaign.Groups = await db.ContactGroups.Where(x => x.TenantId == campaign.TenantId && vm.GroupIds.Contains(x.Id)).ToListAsync();
            // The reminders are rebuilt from the request each time, never merged.
            campaign.Reminders = vm.ReminderDates.Select(x => new CampaignReminder { ReminderDate = x }).ToList();
        }

        public async Task<long> AddCampaign(Guid tenantId, string userId, CampaignVM vm)
        {
            var campaign = new Campaign { TenantId = tenantId, WorkspaceId = vm.WorkspaceId, CreatedBy = userId };
            await Fill(campaign, vm);
            db.Campaigns.Add(campaign);
            await db.SaveChangesAsync();
            return campaign.Id;
        }

        public async Task<bool> UpdateCampaign(Guid tenantId, long id, CampaignVM vm)
        {
            // Groups must be loaded so that reassigning them in Fill lets EF remove memberships
            // that were dropped.
            var campaign = await db.Campaigns.Include(x => x.Groups).Include(x => x.Reminders).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id);
            if (campaign is null) return false;
            // The old reminder rows are marked for deletion before Fill replaces the collection,
            // so they are removed rather than left behind.
            db.CampaignReminders.RemoveRange(campaign.Reminders);
            await Fill(campaign, vm);
            // Any count, including 0 for an unchanged campaign, counts as success.
            return await db.SaveChangesAsync() >= 0;
        }

        public async Task<bool> DeleteCampaign(Guid tenantId, long workspaceId, long[] ids) =>
            await Campaigns(tenantId, workspaceId).Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync() > 0;

        public async Task<bool> MarkActive(Guid tenantId, long workspaceId, long id, bool isActive) =>
            await Campaigns(tenantId, workspaceId).Where(x => x.Id == id).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, isActive)) > 0;

        public Task ChangeStatus(Guid tenantId, long campaignId, CampaignStatus status) =>
            db.Campaigns.Where(x => x.TenantId == tenantId && x.Id == campaignId).ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, status));
    }
}
