/*
 * Exposes HTTP endpoints under api/Campaign for campaign categories and campaigns. Each request
 * goes to the campaign service with the caller's tenant, user, timezone and date format, which
 * come from the base controller. Creating a campaign also queues Hangfire work: a confirmation
 * email, two status-change jobs at the start and end times, and a reminder-planning job chosen by
 * campaign type. Those planning jobs are public NonAction methods on this controller, so Hangfire
 * calls back into it later, and they then schedule one email job per send time. Every write
 * endpoint wraps its result in a ResponseModel and answers 400 when the service reports failure.
 */
using API.Controllers;
using AutoMapper;
using DataAccess.Repository.Workspace;
using Hangfire;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Controllers;
using Models;
using Models.Db.Campaigns;
using Models.Dto;
using Models.Dto.Campaign;
using Models.VM;
using Shared.Constant;
using Shared.Helper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace API.Controllers;

/// <summary>
/// The route prefix applies to every action, and [Authorize] requires an authenticated caller for
/// all of them, the category endpoints included.
/// </summary>
[Route("api/Campaign")]
[Authorize]
public class CampaignController : BaseController
{
    private readonly IMapper mapper;
    private readonly ICampaignService _campaignService;
    private readonly ISettingService settingService;
    private readonly ICampaignAutomatedService campaignAutomatedService;
    /// <summary>
    /// Used both by request actions and by the job methods below, which schedule further jobs while
    /// they run.
    /// </summary>
    private readonly IBackgroundJobClient backgroundJobClient;
    private readonly IEmailService emailService;
    /// <summary>
    /// Renders a Razor view to an HTML string for the campaign-created email.
    /// </summary>
    private readonly IRenderViewService renderViewService;
    public CampaignController(IMapper mapper,
        ICampaignService campaignService,
        ISettingService settingService,
        ICampaignAutomatedService campaignAutomatedService,
        IBackgroundJobClient backgroundJobClient,
        IEmailService emailService,
        IRenderViewService renderViewService)
    {
        this.mapper = mapper;
        _campaignService = campaignService;
        this.settingService = settingService;
        this.campaignAutomatedService = campaignAutomatedService;
        this.backgroundJobClient = backgroundJobClient;
        this.emailService = emailService;
        this.renderViewService = renderViewService;
    }

    #region Campaign Category
    /// <summary>
    /// Returns the GetAllCategoryDDL result for one workspace with no paging, timezone or date
    /// format, unlike GetAllCategories below.
    /// </summary>
    [HttpGet("category/ddl/{workspaceId:long}")]
    public async Task<IActionResult> GetAllCategoriesDDL([FromRoute]long workspaceId)
    {
        var response = await _campaignService.GetAllCategoryDDL(TenantId, workspaceId);
        return Ok(new ResponseModel(200, response));
    }

    [HttpGet("category/all/{workspaceId:long}")]
    public async Task<IActionResult> GetAllCategories([FromRoute] long workspaceId, [FromQuery] SearchPage page)
    {
        // Paging comes from the query string, and the caller's timezone and date format are passed
        // so the service can present dates for that user.
        var response = await _campaignService.GetAllCategory(TenantId, workspaceId, page, Timezone, DateTimeFormat);
        return Ok(new ResponseModel(200, response));
    }

    [HttpGet("category/{id:int}")]
    public async Task<IActionResult> GetCampaignsCategoryById(int id)
    {
        var response = await _campaignService.GetCampaignsCategoryById(TenantId, id);
        return Ok(new ResponseModel(200, response));
    }

    [HttpPost("category/{workspaceId:long}")]
    public async Task<IActionResult> AddCategory([FromRoute] long workspaceId, [FromBody] CampaignCategoryVM vm)
    {
        // The duplicate-name check runs synchronously before the insert, and its return value is
        // not read here, so the add goes ahead once it returns.
        _campaignService.CheckDuplicateCategory(TenantId, workspaceId, vm.Name);
        var response = await _campaignService.AddCategory(TenantId, workspaceId, vm, UserId);
        // AddCategory returns a number, and zero or a negative value is treated as failure and
        // gives 400.
        return response <= 0
            ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong))
            : Ok(new ResponseModel(200, "Category has been added successfully"));
    }

    [HttpPut("category/{id:int}/{workspaceId:long}")]
    public async Task<IActionResult> UpdateCategory([FromRoute] long workspaceId, [FromRoute] int id, [FromBody] CampaignCategoryVM vm)
    {
        // Unlike in AddCategory, the category's own id is passed to the duplicate check here.
        _campaignService.CheckDuplicateCategory(TenantId, workspaceId, vm.Name, id);
        var response = await _campaignService.UpdateCategory(TenantId, workspaceId, id, vm);
        return !response
            ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong))
            : Ok(new ResponseModel(200, "Category has been updated successfully"));
    }

    /// <summary>
    /// The ids to delete come as a JSON array in the request body, so one call can remove several
    /// categories of the workspace.
    /// </summary>
    [HttpDelete("category/{workspaceId:long}")]
    public async Task<IActionResult> DeleteCategory([FromRoute] long workspaceId, [FromBody] int[] id)
    {
        var response = await _campaignService.DeleteCategory(TenantId, workspaceId, id);
        return !response
            ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong))
            : Ok(new ResponseModel(200, "Category has been deleted successfully"));
    }

    [HttpPatch("category/{id:int}/{workspaceId:long}/{active:bool}")]
    public async Task<IActionResult> MakeActiveCategory([FromRoute] int id, [FromRoute] long workspaceId, [FromRoute] bool active)
    {
        var response = await _campaignService.MakeActiveCategory(TenantId, workspaceId, id, active);
        // Builds the verb for the message: active=false gives "Campaign Category has been
        // deactivate successfully".
        var title = (active == true) ? "active" : "deactivate";

        // On failure the message is wrapped in an anonymous object, so the 400 body carries a
        // named SomethingGoesWrong property instead of the bare string the other actions return.
        return !response
            ? BadRequest(new ResponseModel(400, new { ResponseText.SomethingGoesWrong }))
            : Ok(new ResponseModel(200, $"Campaign Category has been {title} successfully"));
    }
    #endregion

    #region Campaign

    /// <summary>
    /// Search, filters and paging arrive from the query string as a CampaignSearchPage.
    /// </summary>
    [HttpGet("all/{workspaceId:long}")]
    public async Task<IActionResult> GetAllCampaigns([FromRoute] long workspaceId, [FromQuery] CampaignSearchPage search)
    {
        var response = await _campaignService.GetAllCampaign(TenantId, workspaceId, search, Timezone, DateTimeFormat);
        return Ok(new ResponseModel(200, response));
    }

    [HttpGet("{id:long}")]
    public async Task<IActionResult> GetCampaignById([FromRoute] long id)
    {
        var response = await _campaignService.GetCampaignById(TenantId, id);
        return Ok(new ResponseModel(200, response));
    }

    [HttpPost("")]
    public async Task<IActionResult> AddCampaign([FromBody] CampaignVM vm)
    {
        // Both dates arrive in the caller's timezone and are converted to UTC, the clock that the
        // past-date checks and the job schedules below compare against.
        var startDateUTC = TimeZoneConverter.ConvertToUTC(vm.StartDateTime, Timezone);
        var endDateUTC = TimeZoneConverter.ConvertToUTC(vm.EndDateTime, Timezone);
        // A start already in the past is moved to five minutes from now and written back to the
        // view model in local time, so the stored campaign and the activation job agree; a start
        // submitted an hour late becomes now plus five minutes.
        if (startDateUTC < DateTime.UtcNow)
        {
            startDateUTC = DateTime.UtcNow.AddMinutes(5);
            vm.StartDateTime = TimeZoneConverter.ConvertFromUTC(startDateUTC, Timezone);
        }
        // The end date is checked on its own, so a past end becomes now plus ten minutes even when
        // the start was valid.
        if (endDateUTC < DateTime.UtcNow)
        {
            endDateUTC = DateTime.UtcNow.AddMinutes(10);
            vm.EndDateTime = TimeZoneConverter.ConvertFromUTC(endDateUTC, Timezone);
        }
        // The service receives the adjusted view model and returns the new campaign id, and no
        // jobs are scheduled unless that id is positive.
        var id = await _campaignService.AddCampaign(TenantId, UserId, vm);

        if (id > 0)
        {
            // The template is rendered now, while HttpContext is still available, because the
            // scheduled job receives only the finished HTML string.
            string campaignCreatedTemplate = await GetCampaignCreatedTemplateAsync(TenantId, id);
            // Scheduled for DateTime.Now, so the confirmation email is due at once, and it goes
            // only to the caller's own address.
            backgroundJobClient.Schedule(
                () => emailService.SendCampaignEmail(
                    new CampaignEmailDto()
                    {
                        PlanHtml = campaignCreatedTemplate,
                        ReceiverEmails = new() { UserEmail },
                        Subject = "Campaign Created Successfully",
                    }),
                DateTime.Now);

            // change campaign status
            backgroundJobClient.Schedule(() => ChangeStatusOnStartEndDate(id, TenantId, Shared.Constant.Enums.CampaignStatus.Active), startDateUTC);
            // Activation and deactivation are separate delayed jobs at the adjusted UTC start and
            // end, and Hangfire later creates this controller to run ChangeStatusOnStartEndDate
            // with the tenant id captured here.
            backgroundJobClient.Schedule(() => ChangeStatusOnStartEndDate(id, TenantId, Shared.Constant.Enums.CampaignStatus.DeActive), endDateUTC);

            // email sent job
            if (vm.CampaignTypeId == (int)Campaign_Type.Regular)
            {
                // Reminder planning runs as a background job instead of inside the request, and
                // campaign types other than Regular and Automated get no email jobs.
                backgroundJobClient.Enqueue(() => ScheduleRegularReminder(id, TenantId, startDateUTC));
            }
            else if (vm.CampaignTypeId == (int)Campaign_Type.Automated)
            {
                backgroundJobClient.Enqueue(() => ScheduleAutomatedReminder(id, TenantId, startDateUTC));
            }
        }

        return id <= 0
            ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong))
            : Ok(new ResponseModel(200, "Campaign has been added successfully"));
    }

    /// <summary> Get Campaign Created Template Async </summary>
    private async Task<string> GetCampaignCreatedTemplateAsync(Guid tenantId, long campaignId)
    {
        // Reads the just-saved campaign synchronously through the automated-campaign service to
        // fill the template placeholders.
        var campaign = campaignAutomatedService.GetCampaignById(tenantId, campaignId);

        // These are the keys passed to the view; ScheduledTime is the stored StartDateTime, which
        // AddCampaign may already have moved forward.
        Dictionary<string, dynamic?> campaignPlaceholderData = new()
            {
                { "CampaignName", campaign.Name  },
                { "ScheduledTime" , campaign.StartDateTime},
            };
        // The action descriptor of the request being served is handed to the renderer, and the
        // null-conditional leaves it null when the endpoint carries no such metadata.
        var endpoint = HttpContext.GetEndpoint();
        var actionDescriptor = endpoint?.Metadata.GetMetadata<ControllerActionDescriptor>();
        // No model is passed: the typed null only fixes the model type as Campaign, and the data
        // travels in the placeholder dictionary.
        var campaignCreatedTemplate = await renderViewService.RenderViewToStringAsync(
            HttpContext,
            actionDescriptor,
            "CampaignCreated",
            (Campaign)null,
            campaignPlaceholderData);
        return campaignCreatedTemplate;
    }

    [HttpPut("{id:long}")]
    public async Task<IActionResult> UpdateCampaign([FromRoute] long id, [FromBody] CampaignVM vm)
    {
        // Unlike AddCampaign, this action adjusts no dates and schedules no Hangfire jobs.
        var response = await _campaignService.UpdateCampaign(TenantId, id, vm);
        return !response
            ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong))
            : Ok(new ResponseModel(200, "Campaign has been updated successfully"));
    }

    /// <summary>
    /// Campaign ids come as an array in the body, so several campaigns of one workspace can be
    /// deleted in one call.
    /// </summary>
    [HttpDelete("{workspaceId:long}")]
    public async Task<IActionResult> DeleteCampaign([FromRoute] long workspaceId, [FromBody] long[] ids)
    {
        var response = await _campaignService.DeleteCampaign(TenantId, workspaceId, ids);
        return !response
            ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong))
            : Ok(new ResponseModel(200, "Campaign has been deleted successfully"));
    }

    [HttpPut("{workspaceId:long}/{id:long}/active/{isActive:bool}")]
    public async Task<IActionResult> MarkActive([FromRoute] long workspaceId, [FromRoute] long id, [FromRoute] bool isActive)
    {
        var response = await _campaignService.MarkActive(TenantId, workspaceId, id, isActive);
        // Follows the same message pattern as MakeActiveCategory, so false gives "deactivate".
        var title = (isActive == true) ? "active" : "deactivate";

        return !response
            ? BadRequest(new ResponseModel(400, new { ResponseText.SomethingGoesWrong }))
            : Ok(new ResponseModel(200, $"Campaign has been {title} successfully"));
    }
    #endregion

    #region Cron Job
    /// <summary>
    /// NonAction keeps this method off the routing table, while staying public lets Hangfire invoke
    /// it as a job with the tenant id captured at scheduling time instead of one from a request.
    /// </summary>
    [NonAction]
    public async Task ChangeStatusOnStartEndDate(long campaignId, Guid tenantId, Shared.Constant.Enums.CampaignStatus status)
    {
        await _campaignService.ChangeStatus(tenantId, campaignId, status);
    }

    [NonAction]
    public async Task ScheduleRegularReminder(long campaignId, Guid tenantId, DateTime startDateUTC)
    {
        // A null result means no email jobs are scheduled for this campaign.
        CampaignLiveDto? data = campaignAutomatedService.SendRegularCampaignReminder(tenantId, campaignId);
        // The tenant's timezone setting is read here because the reminder dates are converted with
        // it below.
        var settings = await settingService.GetTenantTimezone(tenantId);

        if (data is not null)
        {
            // The launch email goes out at the adjusted start time to the whole audience list in a
            // single job.
            if (data.EmailTemplate is not null)
            {
                // Schedule reminder email for campaign
                backgroundJobClient.Schedule(
                    () => emailService.SendCampaignEmail(
                        new CampaignEmailDto()
                        {
                            PlanHtml = data.EmailTemplate,
                            ReceiverEmails = data.AudienceEmails,
                            Subject = data.EmailSubject,
                        }),
                    startDateUTC);
            }
            foreach (var reminderDate in data.CampaignReminder)
            {
                // Each reminder is converted from the tenant timezone and skipped if already past,
                // so a reminder one hour ago is dropped while one for tomorrow becomes its own
                // delayed job.
                DateTime reminderDateUTC = TimeZoneConverter.ConvertToUTC(reminderDate.ReminderDate, settings.Timezone);
                if (reminderDateUTC < DateTime.UtcNow) continue;
                _ = backgroundJobClient.Schedule(
                    () => emailService.SendCampaignEmail(
                        new CampaignEmailDto()
                        {
                            PlanHtml = data.EmailTemplate,
                            ReceiverEmails = data.AudienceEmails,
                            Subject = data.EmailSubject,
                        }),
                    reminderDateUTC);
            }
        }
    }

    [NonAction]
    public async Task ScheduleAutomatedReminder(long campaignId, Guid tenantId, DateTime startDateUTC)
    {
        // Each entry carries its own AudienceEmail, EmailTemplate and EmailSubject, so emails are
        // scheduled per recipient.
        var data = campaignAutomatedService.SendAutomatedCampaignReminder(tenantId, campaignId);

        if (data != null && data.Count > 0)
        {
            // The tenant timezone is fetched once, outside the loop, and reused for every reminder
            // conversion.
            var settings = await settingService.GetTenantTimezone(tenantId);
            var campBackgroundJobList = new List<CampaignReminderBackgroundJob>();
            // Reminder dates are taken from the first entry only and applied to every recipient.
            var reminderDates = data.Select(x => x.CampaignReminder).FirstOrDefault();
            // With 3 recipients and 2 future reminder dates, this loop schedules 3 start emails
            // and 6 reminder emails and records 6 job entries; start emails are not recorded.
            try
            {
                foreach (var reminder in data)
                {
                    // Schedule reminder email for campaign
                    backgroundJobClient.Schedule(
                        () => emailService.SendCampaignEmail(
                            new CampaignEmailDto()
                            {
                                PlanHtml = reminder.EmailTemplate,
                                ReceiverEmails = new() { reminder.AudienceEmail },
                                Subject = reminder.EmailSubject,
                            }),
                        startDateUTC);

                    // send regular reminder, when settings passed
                    if (reminderDates is not null)
                    {
                        foreach (var reminderDate in reminderDates)
                        {
                            DateTime reminderDateUTC = TimeZoneConverter.ConvertToUTC(reminderDate.ReminderDate, settings.Timezone);
                            if (reminderDateUTC >= DateTime.UtcNow)
                            {
                                var jobId = backgroundJobClient.Schedule(
                                 () => emailService.SendCampaignEmail(
                                     new CampaignEmailDto()
                                     {
                                         PlanHtml = reminder.EmailTemplate,
                                         ReceiverEmails = new() { reminder.AudienceEmail },
                                         Subject = reminder.EmailSubject,
                                     }),
                                 reminderDateUTC);

                                // Each reminder job id is stored with the recipient email and the
                                // campaign, workflow, workspace and node ids taken from the
                                // entry's CampaignResponse.
                                var campBgJob = new CampaignReminderBackgroundJob
                                {
                                    CampaignId = reminder.CampaignResponse.CampaignId,
                                    Email = reminder.AudienceEmail,
                                    JobId = jobId,
                                    WorkflowId = reminder.CampaignResponse.WorkFlowId,
                                    WorkspaceId = reminder.CampaignResponse.WorkspaceId,
                                    NodeId = reminder.CampaignResponse.NodeId,
                                };
                                campBackgroundJobList.Add(campBgJob);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log any errors
                Debug.WriteLine(ex);
            }

            // Runs after the try block, so if scheduling throws part-way the error is only written
            // to debug output and the entries collected before it are still saved.
            await campaignAutomatedService.AddBackgroundJobData(campBackgroundJobList);
        }
    }
    #endregion Cron Job
}
