using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Controllers;
using Models;
using Models.Db.Campaigns;
using Models.Db.Roles;
using Models.Db.Users;
using Models.Db.Workspaces;
using Models.Dto;
using Models.Dto.Auth;
using Models.Dto.Campaign;
using Models.Dto.CustomField;
using Models.VM;
using Shared.Constant.Enums;

namespace Infrastructure.Services.Contract
{
    /// <summary>
    /// Tenant-level operations. Add returns the new tenant's key.
    /// </summary>
    public interface ITenantService
    {
        Task<Guid> Add(Tenant tenant);
        Task<bool> Update(Guid tenantId, OrganizationVM vm);
    }

    /// <summary>
    /// Settings are read and written per user. GetTenantTimezone reads them by tenant instead.
    /// </summary>
    public interface ISettingService
    {
        SettingsVM GetDefaultValues();
        Task<bool> Update(string userId, SettingsVM vm);
        Task<SettingsVM?> Get(string userId);
        Task<SettingsVM> GetTenantTimezone(Guid tenantId);
    }

    /// <summary>
    /// The refresh token validity is given in days per call. The validation result is nullable, so
    /// callers must handle null.
    /// </summary>
    public interface IAuthTokenService
    {
        Task<AuthToken> CreateTokens(string userId, int refreshTokenExpiryDays, JwTokenPayLoad payLoad);
        Task<string?> ValidateAndRemoveRefreshToken(AuthToken token);
    }

    public interface IEmailService
    {
        Task SendEmailWithTemplate(EmailTemplateDataDto data);
        Task SendCampaignEmail(CampaignEmailDto data);
    }

    /// <summary>
    /// The list overload returns every role of a tenant. The paged overload also takes timezone and
    /// dateTimeFormat, which it needs to render dates in the user's format.
    /// </summary>
    public interface IRoleService
    {
        Task<List<RoleVM>> GetAll(Guid tenantId);
        Task<PagedResult<object>> GetAll(Guid tenantId, SearchPage page, string timezone, string dateTimeFormat);
        bool IsExist(string name, Guid tenantId);
        Task<bool> AddRole(RoleVM vm, Guid tenantId, string userId);
        Task<bool> UpdateRole(string id, RoleVM vm, Guid tenantId);
        Task<bool> DeleteRole(string[] ids, Guid tenantId);
        Task<UserRoles?> GetRoleNameById(string id, Guid tenantId);
        Task<UserRoles?> GetByName(string name);
        Task<List<RoleVM>> GetUserRolesAndAccess(Guid tenantId, ApplicationUser user);
    }

    public interface IUserService
    {
        ApplicationUser? GetUser(string userId);
        Task<bool> UpdateActiveWorkspace(string userId, long workspaceId);
    }

    /// <summary>
    /// Workspace operations are all scoped by tenant. Several return tuples, so a flag or message
    /// travels with the result.
    /// </summary>
    public interface IWorkspaceService
    {
        Task<List<object>> GetAll(Guid tenantId, string userId, bool isAdmin);
        Task<PagedResult<object>> GetAll(Guid tenantId, SearchPage page);
        /// <summary>
        /// Returns nothing, so a clash can only be reported by throwing. workspaceId defaults to 0,
        /// the value used when checking before an add.
        /// </summary>
        void CheckByEmail(string email, Guid tenantId, long workspaceId = 0);
        Task<(long, string)> Add(Guid tenantId, string userId, WorkspaceVM vm);
        Task<(bool, string?)> Update(Guid tenantId, long workspaceId, WorkspaceVM vm);
        Task<bool> Delete(Guid tenantId, long workspaceId);
        Task<bool> MarkActive(Guid tenantId, long workspaceId, bool isActive);
        Task SetUserActiveWorkspace(Guid tenantId, string userId);
        /// <summary>
        /// Takes several member ids at once but removes one member at a time. Both return the
        /// workspace so the caller can act on it.
        /// </summary>
        Task<(bool, Workspace, List<string>)> AddMembers(string[] membersId, long workspaceId, Guid tenantId);
        Task<(bool, Workspace, string)> RemoveMembers(string memberId, long workspaceId, Guid tenantId);
        Task<bool> EmailConfirmed(Guid tenantId, long workspaceId, string code, string name);
        Task<Workspace?> ResendEmailVerification(Guid tenantId, long workspaceId);
    }

    public interface ITeamService
    {
        Task<List<object>> GetAll(Guid tenantId, string userId);
        /// <summary>
        /// The user and role managers come from the caller rather than from this service's own
        /// dependencies.
        /// </summary>
        Task<PagedResult<object>> GetAll(Guid tenantId, string userId, UserManager<ApplicationUser> userManager, RoleManager<UserRoles> roleManager, SearchPage page, string timezone, string dateTimeFormat);
    }

    public interface IContactService
    {
        Task<PagedResult<object>> GetAllGroup(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat);
        Task<object?> GetGroupById(Guid tenantId, long id);
        /// <summary>
        /// Like the other Check* members, this is void and signals a duplicate by throwing. The
        /// optional id lets an update skip its own record.
        /// </summary>
        void CheckDuplicateGroupName(Guid tenantId, long workspaceId, string name, long id = 0);
        Task<long> AddGroup(Guid tenantId, ContactGroupVM vm);
        Task<bool> UpdateContactGroup(Guid tenantId, long id, ContactGroupVM vm);
        Task<bool> DeleteGroup(Guid tenantId, long workspaceId, List<long> ids);
        Task<List<object>> GetAllGroupDDL(Guid tenantId, long workspaceId, bool groupWithMembers);
        Task<bool> AddContactsInGroup(Guid tenantId, GroupContactDetailVM vm);
        Task<bool> DeleteContactFromGroup(Guid tenantId, GroupContactDetailVM vm);
        Task<bool> GroupMarkActive(Guid tenantId, long workspaceId, long groupId, bool isActive);
        Task<PagedResult<object>> GetAllContact(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat);
        Task<PagedResult<object>> GetAllContactWithCustomField(Guid tenantId, string ownerId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat);
        Task<object?> GetContactById(Guid tenantId, long id, long workspaceId, string timezone, string dateTimeFormat);
        /// <summary>
        /// The duplicate check covers both email and phone number within one workspace.
        /// </summary>
        void CheckDuplicateContact(Guid tenantId, long workspaceId, string email, string phoneNumber, long id = 0);
        Task<long> AddContact(Guid tenantId, ContactVM vm);
        Task<bool> UpdateContact(Guid tenantId, long id, ContactVM vm);
        Task<bool> DeleteContact(Guid tenantId, long workspaceId, List<long> ids);
        Task<bool> MarkActive(Guid tenantId, long id, bool isActive);
        Task<List<object>> GetAllContactLookup(Guid tenantId, long workspaceId);
        Task<bool> Import(Guid tenantId, string userId, ContactImportDetailsVM vm);
    }

    /// <summary>
    /// Custom fields are keyed by an owner id string and an int target type rather than by tenant.
    /// </summary>
    public interface ICustomFieldService
    {
        Task<List<object>> GetCustomFieldForTableDisplayField(string ownerId, int targetType);
        Task<bool> AddDisplayFieldsCustomFields(string ownerId, int targetType, CustomFieldTableDisplayFieldsDto[] dto);
        Task<List<object>> GetAllContactFieldWithValues(long contactId);
        Task<bool> AddCustomFieldInputsForContact(List<CustomFieldInputVM> inputs, long contactId);
        Task<bool> UpdateCustomFieldInputsForContact(List<CustomFieldInputVM> inputs, long contactId);
        Task<List<object>> GetAll(string ownerId, int targetType);
        void CheckDuplicate(string name, int targetType, string ownerId, long id = 0);
        Task<bool> Add(CustomFieldVM vm, string ownerId);
        Task<bool> Update(string name, bool isRequired, long id, string ownerId);
        /// <summary>
        /// The forcefully flag is passed through so a caller can ask for a delete that would
        /// otherwise be refused.
        /// </summary>
        Task<bool> Delete(long id, string ownerId, bool forcefully);
        Task<List<object>> GetAllForListing(string ownerId, int targetType);
        Task<bool> MakeActive(CustomFieldActiveVM vm, string ownerId);
    }

    /// <summary>
    /// Every operation takes the type as well as the id, so one id is always read together with its
    /// configuration type.
    /// </summary>
    public interface IConfigurationService
    {
        Task<PagedResult<object>> GetAll(Guid tenantId, int type, SearchPage page, string timezone, string dateTimeFormat);
        void CheckDuplicate(Guid tenantId, string config, int type, long id = 0);
        Task<long> Add(Guid tenantId, ConfigurationVM vm);
        Task<bool> Update(Guid tenantId, long id, ConfigurationVM vm);
        Task<bool> Delete(Guid tenantId, long id, int type);
        Task<bool> DeleteBulk(Guid tenantId, long[] ids, int type);
        Task<bool> MarkActive(Guid tenantId, long id, int type, bool isActive);
        List<object> GetAllDDL(Guid tenantId, int type);
    }

    public interface ITemplateService
    {
        Task<PagedResult<object>> GetAllTemplateCategory(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat);
        Task<List<object>> GetAllTemplateCategoryDDL(Guid tenantId, long workspaceId);
        /// <summary>
        /// Template categories use int ids, while templates use long ids.
        /// </summary>
        Task<object?> GetTemplateCategoryById(Guid tenantId, int id);
        void CheckDuplicateCategory(Guid tenantId, long workspaceId, string name, int id = 0);
        Task<int> AddTemplateCategory(Guid tenantId, TemplateCategoryVM vm);
        Task<bool> UpdateTemplateCategory(Guid tenantId, int id, TemplateCategoryVM vm);
        Task<bool> DeleteTemplateCategory(Guid tenantId, long workspaceId, int[] ids);
        Task<bool> MakeActiveCategory(Guid tenantId, long workspaceId, int id, bool isActive);
        List<object> GetAllTemplateDDL(Guid tenantId, long workspaceId, int templateType, long categoryId);
        Task<List<object>> GetAllTemplateWithReplyTypes(Guid tenantId, long workspaceId, int templateType, long categoryId);
        Task<PagedResult<object>> GetAllTemplate(Guid tenantId, long workspaceId, int templateType, SearchPage page, string timezone, string dateTimeFormat);
        object? GetTemplateById(long id, Guid tenantId, long workspaceId, int templateType);
        Task<long> AddTemplate(Guid tenantId, TemplateVM vm);
        Task<bool> UpdateTemplate(Guid tenantId, long id, TemplateVM vm);
        Task<bool> DeleteTemplate(Guid tenantId, long workspaceId, long[] ids);
        Task<bool> MarkTemplateActive(Guid tenantId, long id, bool isActive);
    }

    public interface IWorkFlowService
    {
        Task<List<object>> GetDDL(Guid tenantId, long workspaceId);
        Task<PagedResult<object>> GetAllWorkFlow(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat);
        Task<WorkflowVM?> GetWorkflowById(Guid tenantId, long id);
        void CheckDuplicate(Guid tenantId, long workspaceId, string name, long id = 0);
        Task<long> AddWorkflow(Guid tenantId, string userId, WorkflowVM vm);
        Task<bool> UpdateWorkFlow(Guid tenantId, string userId, long id, WorkflowVM vm);
        Task<bool> DeleteWorkFlow(Guid tenantId, long workspaceId, long[] ids);
        Task<bool> MarkActive(Guid tenantId, long id, bool isActive);
    }

    /// <summary>
    /// Category and campaign lists, updates and deletes are scoped by tenant and workspace. The two
    /// ById reads are scoped by tenant only. Updates, deletes and MakeActive return true only when
    /// at least one row was affected, except UpdateCampaign, which is false only when the campaign
    /// is not found.
    /// </summary>
    public interface ICampaignService
    {
        Task<List<object>> GetAllCategoryDDL(Guid tenantId, long workspaceId);
        Task<PagedResult<object>> GetAllCategory(Guid tenantId, long workspaceId, SearchPage page, string timezone, string dateTimeFormat);
        Task<object?> GetCampaignsCategoryById(Guid tenantId, int id);
        void CheckDuplicateCategory(Guid tenantId, long workspaceId, string name, int id = 0);
        Task<int> AddCategory(Guid tenantId, long workspaceId, CampaignCategoryVM vm, string userId);
        Task<bool> UpdateCategory(Guid tenantId, long workspaceId, int id, CampaignCategoryVM vm);
        Task<bool> DeleteCategory(Guid tenantId, long workspaceId, int[] ids);
        Task<bool> MakeActiveCategory(Guid tenantId, long workspaceId, int id, bool isActive);
        Task<PagedResult<object>> GetAllCampaign(Guid tenantId, long workspaceId, CampaignSearchPage page, string timezone, string dateTimeFormat);
        Task<object?> GetCampaignById(Guid tenantId, long id);
        Task<long> AddCampaign(Guid tenantId, string userId, CampaignVM vm);
        Task<bool> UpdateCampaign(Guid tenantId, long id, CampaignVM vm);
        Task<bool> DeleteCampaign(Guid tenantId, long workspaceId, long[] ids);
        Task<bool> MarkActive(Guid tenantId, long workspaceId, long id, bool isActive);
        /// <summary>
        /// Returns no result. An unknown campaign changes nothing and raises no error.
        /// </summary>
        Task ChangeStatus(Guid tenantId, long campaignId, CampaignStatus status);
    }

    /// <summary>
    /// Builds the mails a campaign sends and records feedback replies. GetCampaignById throws when
    /// nothing matches. The reminder builders return null or an empty list when the campaign,
    /// template or root node is missing.
    /// </summary>
    public interface ICampaignAutomatedService
    {
        Campaign GetCampaignById(Guid tenantId, long campaignId);
        CampaignLiveDto? SendRegularCampaignReminder(Guid tenantId, long campaignId);
        List<CampaignLiveDto> SendAutomatedCampaignReminder(Guid tenantId, long campaignId);
        Task AddBackgroundJobData(List<CampaignReminderBackgroundJob> jobs);
        /// <summary>
        /// Takes the encrypted, URL-escaped token carried by a feedback link.
        /// </summary>
        CampaignLiveDto? Feedback(string campaign);
        Task<List<CampaignReminderBackgroundJob>> GetAllCampaignReminderJobIds(CampaignResponse response);
        Task DeleteCampaignReminderJobIds(long[] ids);
    }

    public interface IRenderViewService
    {
        Task<string> RenderViewToStringAsync<TModel>(HttpContext httpContext, ControllerActionDescriptor? actionDescriptor, string viewName, TModel model, Dictionary<string, dynamic?> viewData);
    }

    public interface IGoogleCloudStorageService
    {
        /// <summary>
        /// The returned StorageFile carries the uploaded file's URL. DeleteFileAsync is later given
        /// that URL, not the path.
        /// </summary>
        Task<StorageFile> UploadPublicFileAsync(IFormFile file, string path);
        Task DeleteFileAsync(string fileUrl, bool throwIfMissing);
    }

    public class StorageFile
    {
        /// <summary>
        /// Defaults to an empty string, so Url is never null on a new instance.
        /// </summary>
        public string Url { get; set; } = "";
    }
}
