using Hangfire;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models.Db.Campaigns;
using Models.Dto;
using Models.Dto.Campaign;
using Shared.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace API.Controllers
{
    [Route ("api/campaignAutomated")]
    public class CampaignAutomatedController : Controller
    {
        private readonly ICampaignAutomatedService campaignAutomatedService;
        private readonly ISettingService settingService;
        private readonly IEmailService emailService;
        private readonly IBackgroundJobClient backgroundJobClient;
        public CampaignAutomatedController (ICampaignAutomatedService campaignAutomatedService, ISettingService settingService, IEmailService emailService, IBackgroundJobClient backgroundJobClient)
        {
            this.campaignAutomatedService = campaignAutomatedService;
            this.settingService = settingService;
            this.emailService = emailService;
            this.backgroundJobClient = backgroundJobClient;
        }

        [AllowAnonymous]
        [HttpGet ("feedback")]
        public IActionResult Feedback ([FromQuery] string Campaign)
        {
            backgroundJobClient.Enqueue (() => FeedbackResponse (Campaign));
            return View ();
        }

        [NonAction]
        public async Task FeedbackResponse (string Campaign)
        {
            var data = campaignAutomatedService.Feedback (Campaign);
            if (data != null)
            {
                // Fetch & remove pending job ids from db
                List<CampaignReminderBackgroundJob> JobResponses = new List<CampaignReminderBackgroundJob> ();
                var fetchJobResponses = await campaignAutomatedService.GetAllCampaignReminderJobIds (data.CampaignResponse);

                if (fetchJobResponses != null && fetchJobResponses.Any ())
                {
                    string[] ids = fetchJobResponses.Select (x => x.JobId).ToArray ();
                    long[] deleteIds = fetchJobResponses.Select (x => x.Id).ToArray ();

                    foreach (string jobId in ids)
                    {
                        backgroundJobClient.Delete (jobId);
                    }

                    await campaignAutomatedService.DeleteCampaignReminderJobIds (deleteIds);
                }

                var timezoneData = await settingService.GetTenantTimezone (data.CampaignResponse.TenantId);

                var timezone = timezoneData.Timezone;

                // If after feedback, reminder email is enabled for those participant
                // then it sends email to those participant after feedback
                try
                {
                    if (data.EmailTemplate != null)
                    {
                        backgroundJobClient.Schedule (
                            () => emailService.SendCampaignEmail (new CampaignEmailDto
                            {
                                PlanHtml = data.EmailTemplate,
                                ReceiverEmails = new List<string>
                                {
                                    data.AudienceEmail,
                                },
                                Subject = data.EmailSubject,
                            }),
                            DateTime.Now
                        );
                    }
                    foreach (CampaignReminderDto campaignReminder in data.CampaignReminder)
                    {
                        DateTime reminderTime = TimeZoneConverter.ConvertToUTC (campaignReminder.ReminderDate, timezone);

                        if (reminderTime >= DateTime.UtcNow)
                        {
                            // schedule background email job
                            var id = backgroundJobClient.Schedule (
                                () => emailService.SendCampaignEmail (new CampaignEmailDto
                                {
                                    PlanHtml = data.EmailTemplate,
                                    ReceiverEmails = new List<string>
                                    {
                                        data.AudienceEmail,
                                    },
                                    Subject = data.EmailSubject,
                                }),
                                reminderTime
                            );

                            CampaignReminderBackgroundJob responsedata = new CampaignReminderBackgroundJob
                            {
                                CampaignId = data.CampaignResponse.CampaignId,
                                Email = data.AudienceEmail,
                                JobId = id,
                                WorkflowId = data.CampaignResponse.WorkFlowId,
                                WorkspaceId = data.CampaignResponse.WorkspaceId,
                                NodeId = data.CampaignResponse.NodeId
                            };

                            JobResponses.Add (responsedata);
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (JobResponses.Count > 0)
                {
                    // save job ids in database
                    await campaignAutomatedService.AddBackgroundJobData (JobResponses);
                }
            }
        }
    }
}
