using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;
using Models.Dto.Tenant;

namespace Models.VM
{
    public class RegisterVM
    {
        [Required] public string? FirstName { get; set; }
        [Required] public string? LastName { get; set; }
        [Required, EmailAddress] public string? Email { get; set; }
        public string? Phone { get; set; }
        [Required] public string? Password { get; set; }
        [Required] public string? OrganizationName { get; set; }
    }

    public class LoginVM
    {
        [Required] public string? Email { get; set; }
        [Required] public string? Password { get; set; }
    }

    public class AuthTokenVM { public string? Token { get; set; } }

    public class AuthVerificationVM
    {
        public string? Email { get; set; }
        public string? Token { get; set; }
    }

    public class ForgotPasswordVM { [Required] public string? Email { get; set; } }

    public class ResetPasswordVM
    {
        public string? Token { get; set; }
        [Required] public string? Password { get; set; }
    }

    public class InvitationAcceptedVM
    {
        public string? Token { get; set; }
        [Required] public string? Password { get; set; }
    }

    public class OrganizationVM { [Required] public string? Name { get; set; } }

    public class ProfileVM
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Phone { get; set; }
        public string? CurrentPassword { get; set; }
        public string? NewPassword { get; set; }
        public string? ConfirmNewPassword { get; set; }
    }

    public class ProfileImgVM { public IFormFile? Photo { get; set; } }

    public class RoleAccessVM
    {
        public string? Module { get; set; }
        public bool IsView { get; set; }
        public bool IsAdd { get; set; }
        public bool IsEdit { get; set; }
        public bool IsDelete { get; set; }
    }

    public class RoleVM
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public List<RoleAccessVM>? RoleAccess { get; set; }
    }

    public class SettingsVM
    {
        public string? DateFormat { get; set; }
        public string? TimeFormat { get; set; }
        public string? Timezone { get; set; }
    }

    public class Me
    {
        public string? Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public long? ActiveWorkspaceId { get; set; }
        public string? Photo { get; set; }
        public TenantDto? Organization { get; set; }
        public List<RoleVM> Roles { get; set; } = new();
        public SettingsVM? Settings { get; set; }
    }

    public class TeamVM
    {
        [Required] public string? FirstName { get; set; }
        public string? LastName { get; set; }
        [Required, EmailAddress] public string Email { get; set; } = "";
        [Required] public string RoleId { get; set; } = "";
    }

    public class TeamUserUpdateVM
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string RoleId { get; set; } = "";
    }

    public class WorkspaceVM
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
    }

    public class WorkspaceMemberVM { public string[] MembersId { get; set; } = Array.Empty<string>(); }

    public class WorkspaceVerifyVM
    {
        public string? Code { get; set; }
        public string Name { get; set; } = "";
    }

    public class ContactGroupVM
    {
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
    }

    public class GroupContactDetailVM
    {
        public long GroupId { get; set; }
        public List<long> ContactIds { get; set; } = new();
    }

    public class ContactVM
    {
        public long WorkspaceId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string Email { get; set; } = "";
        public string PhoneNumber { get; set; } = "";
    }

    public class ContactImportDetailsVM
    {
        public long WorkspaceId { get; set; }
        public long GroupId { get; set; }
        public List<ContactVM> Contacts { get; set; } = new();
    }

    public class CustomFieldVM
    {
        public string Name { get; set; } = "";
        public int TargetType { get; set; }
        public bool IsRequired { get; set; }
    }

    public class CustomFieldUpdateVM : CustomFieldVM { }

    public class CustomFieldActiveVM
    {
        public long Id { get; set; }
        public bool IsActive { get; set; }
    }

    public class CustomFieldInputVM
    {
        public long CustomFieldId { get; set; }
        public string? Value { get; set; }
    }

    public class ContactCustomFieldVM { public List<CustomFieldInputVM>? CustomFieldsInputs { get; set; } }

    public class ConfigurationVM
    {
        public int Type { get; set; }
        public string Config { get; set; } = "";
    }

    public class TemplateCategoryVM
    {
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
    }

    public class ReplyTypeVM
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
    }

    public class TemplateVM
    {
        public long WorkspaceId { get; set; }
        public int CategoryId { get; set; }
        public int TemplateType { get; set; } = 1;
        public string Name { get; set; } = "";
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public List<ReplyTypeVM> ReplyTypes { get; set; } = new();
    }

    public class WorkflowNodeVM
    {
        public long TemplateId { get; set; }
        public long? ReplyTypeId { get; set; }
        public List<WorkflowNodeVM> Children { get; set; } = new();
    }

    public class WorkflowVM
    {
        public long Id { get; set; }
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public WorkflowNodeVM? Root { get; set; }
    }

    public class CampaignCategoryVM { public string Name { get; set; } = ""; }

    public class CampaignVM
    {
        public long WorkspaceId { get; set; }
        public int CategoryId { get; set; }
        public int CampaignTypeId { get; set; }
        public string Name { get; set; } = "";
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public long? TemplateId { get; set; }
        public long? WorkflowId { get; set; }
        public List<long> GroupIds { get; set; } = new();
        public List<DateTime> ReminderDates { get; set; } = new();
    }
}
