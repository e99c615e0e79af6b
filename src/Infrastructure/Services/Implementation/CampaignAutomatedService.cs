using DataAccess;
using Infrastructure.Services.Contract;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Models;
using Models.Db.Campaigns;
using Models.Db.Templates;
using Models.Dto.Campaign;
using Newtonsoft.Json;
using Shared.Helper;

namespace Infrastructure.Services.Implementation
{
    public class CampaignAutomatedService(AppDbContext db, IOptions<AppSettingsDto> options) : ICampaignAutomatedService
    {
        /// <summary>
        /// Loads groups with their contacts and the reminders eagerly, because audiences and
        /// reminder lists are built from them after the query. Returns null for another tenant's
        /// campaign.
        /// </summary>
        private Campaign? Load(Guid tenantId, long campaignId) =>
            db.Campaigns.Include(x => x.Groups).ThenInclude(x => x.Contacts).Include(x => x.Reminders).FirstOrDefault(x => x.TenantId == tenantId && x.Id == campaignId);

        /// <summary>
        /// Reminders go out in ascending date order, and only the date is copied.
        /// </summary>
        private static List<CampaignReminderDto> Reminders(Campaign campaign) =>
            campaign.Reminders.OrderBy(x => x.ReminderDate).Select(x => new CampaignReminderDto { ReminderDate = x.ReminderDate }).ToList();

        public Campaign GetCampaignById(Guid tenantId, long campaignId) => db.Campaigns.First(x => x.TenantId == tenantId && x.Id == campaignId);

        public CampaignLiveDto? SendRegularCampaignReminder(Guid tenantId, long campaignId)
        {
            var campaign = Load(tenantId, campaignId);
            var template = campaign is null ? null : db.Templates.FirstOrDefault(x => x.Id == campaign.TemplateId);
            if (template is null) return null;
            return new CampaignLiveDto
            {
                EmailTemplate = template.Body,
                EmailSubject = template.Subject,
                AudienceEmails = campaign!.Groups.SelectMany(x => x.Contacts).Where(x => x.IsActive && !string.IsNullOrEmpty(x.Email)).Select(x => x.Email!).Distinct().ToList(),
                CampaignReminder = Reminders(campaign)
            };
        }

        /// The mail of one workflow node for one contact: its template with one feedback link per reply type.
        private CampaignLiveDto NodeMail(Campaign campaign, WorkflowNode node, string email)
        {
            // Throws when the node's template is missing.
            var template = db.Templates.Include(x => x.ReplyTypes).First(x => x.Id == node.TemplateId);
            var response = new CampaignResponse { TenantId = campaign.TenantId, CampaignId = campaign.Id, WorkFlowId = node.WorkflowId, WorkspaceId = campaign.WorkspaceId, NodeId = node.Id, Email = email };
            // One response object is reused. Each link serializes it right after setting its own
            // ReplyTypeId, so every token carries a different reply.
            var links = template.ReplyTypes.Select(reply =>
            {
                response.ReplyTypeId = reply.Id;
                // Escaped so the encrypted text survives as a single query-string value.
                var token = Uri.EscapeDataString(EncryptionHelper.Encrypt(JsonConvert.SerializeObject(response)));
                return $"<p><a href=\"{options.Value.ApiBaseUrl}/api/campaignAutomated/feedback?Campaign={token}\">{reply.Name}</a></p>";
            }).ToList();
            // The links were already built by ToList, so this reset holds. The response returned
            // below marks a mail sent with no reply chosen yet.
            response.ReplyTypeId = 0;
            return new CampaignLiveDto
            {
                EmailTemplate = template.Body + string.Concat(links),
                EmailSubject = template.Subject,
                AudienceEmail = email,
                CampaignReminder = Reminders(campaign),
                CampaignResponse = response
            };
        }

        public List<CampaignLiveDto> SendAutomatedCampaignReminder(Guid tenantId, long campaignId)
        {
            var campaign = Load(tenantId, campaignId);
            var root = campaign is null ? null : db.WorkflowNodes.FirstOrDefault(x => x.WorkflowId == campaign.WorkflowId && x.ParentNodeId == null);
            // Returns an empty list when the campaign is missing or its workflow has no node
            // without a parent.
            if (root is null) return new();
            return campaign!.Groups.SelectMany(x => x.Contacts).Where(x => x.IsActive && !string.IsNullOrEmpty(x.Email)).Select(x => x.Email!).Distinct()
                .Select(email => NodeMail(campaign, root, email)).ToList();
        }

        public async Task AddBackgroundJobData(List<CampaignReminderBackgroundJob> jobs)
        {
            db.CampaignReminderBackgroundJobs.AddRange(jobs);
            await db.SaveChangesAsync();
        }

        public CampaignLiveDto? Feedback(string campaign)
        {
            var response = JsonConvert.DeserializeObject<CampaignResponse>(EncryptionHelper.Decrypt(campaign));
            if (response is null) return null;
            // Cleared so the insert generates a new key instead of keeping any Id in the token.
            // The time is the server's, not the client's.
            response.Id = 0;
            response.CreatedAt = DateTime.UtcNow;
            db.CampaignResponses.Add(response);
            db.SaveChanges();

            // The next node is the child of the answered node that is linked to the reply the
            // contact clicked.
            var next = db.WorkflowNodes.FirstOrDefault(x => x.ParentNodeId == response.NodeId && x.ReplyTypeId == response.ReplyTypeId);
            var item = next is null ? null : Load(response.TenantId, response.CampaignId);
            // With no next node, only the email and the stored response are returned, and there is
            // no template body.
            return item is null
                ? new CampaignLiveDto { AudienceEmail = response.Email ?? "", CampaignResponse = response }
                : NodeMail(item, next!, response.Email ?? "");
        }

        public Task<List<CampaignReminderBackgroundJob>> GetAllCampaignReminderJobIds(CampaignResponse response) =>
            db.CampaignReminderBackgroundJobs.Where(x => x.CampaignId == response.CampaignId && x.Email == response.Email).ToListAsync();

        public async Task DeleteCampaignReminderJobIds(long[] ids) =>
            await db.CampaignReminderBackgroundJobs.Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync();
    }
}
