using Microsoft.AspNetCore.Identity;
using Shared.Constant.Enums;

namespace Models.Db.Users
{
    public class ApplicationUser : IdentityUser
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public Guid TenantId { get; set; }
        public Tenant? Tenant { get; set; }
        public UserStatus Status { get; set; }
        public AuthType AuthType { get; set; }
        public string? ParentId { get; set; }
        public string? ProfileImageUrl { get; set; }
        public long? ActiveWorkspaceId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class Tenant
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    public class Setting
    {
        public long Id { get; set; }
        public string UserId { get; set; } = "";
        public string? DateFormat { get; set; }
        public string? TimeFormat { get; set; }
        public string? Timezone { get; set; }
    }

    public class RefreshToken
    {
        public long Id { get; set; }
        public string UserId { get; set; } = "";
        public string Token { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
    }
}

namespace Models.Db.Roles
{
    public class UserRoles : IdentityRole
    {
        public string? DisplayName { get; set; }
        public Guid? TenantId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<RoleAccess> Accesses { get; set; } = new();
    }

    public class RoleAccess
    {
        public long Id { get; set; }
        public string RoleId { get; set; } = "";
        public string? Module { get; set; }
        public bool IsView { get; set; }
        public bool IsAdd { get; set; }
        public bool IsEdit { get; set; }
        public bool IsDelete { get; set; }
    }
}

namespace Models.Db.Workspaces
{
    public class Workspace
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string? VerificationCode { get; set; }
        public bool IsEmailVerified { get; set; }
        public bool IsActive { get; set; } = true;
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<WorkspaceMember> Members { get; set; } = new();
    }

    public class WorkspaceMember
    {
        public long Id { get; set; }
        public long WorkspaceId { get; set; }
        public string UserId { get; set; } = "";
    }
}

namespace Models.Db.Contacts
{
    public class Contact
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<ContactGroup> Groups { get; set; } = new();
    }

    public class ContactGroup
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<Contact> Contacts { get; set; } = new();
    }

    public class CustomField
    {
        public long Id { get; set; }
        public string UserId { get; set; } = "";
        public string Name { get; set; } = "";
        public int TargetType { get; set; }
        public bool IsRequired { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsDisplay { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class CustomFieldValue
    {
        public long Id { get; set; }
        public long CustomFieldId { get; set; }
        public long TargetId { get; set; }
        public string? Value { get; set; }
    }

    public class Configuration
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public int Type { get; set; }
        public string Config { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}

namespace Models.Db.Templates
{
    public class TemplateCategory
    {
        public int Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class Template
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public int CategoryId { get; set; }
        public int TemplateType { get; set; }
        public string Name { get; set; } = "";
        public string? Subject { get; set; }
        public string? Body { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<TemplateReplyType> ReplyTypes { get; set; } = new();
    }

    public class TemplateReplyType
    {
        public long Id { get; set; }
        public long TemplateId { get; set; }
        public string Name { get; set; } = "";
    }

    public class Workflow
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<WorkflowNode> Nodes { get; set; } = new();
    }

    public class WorkflowNode
    {
        public long Id { get; set; }
        public long WorkflowId { get; set; }
        public long TemplateId { get; set; }
        public long? ParentNodeId { get; set; }
        public WorkflowNode? ParentNode { get; set; }
        public long? ReplyTypeId { get; set; }
    }
}

namespace Models.Db.Campaigns
{
    public class CampaignCategory
    {
        public int Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public string Name { get; set; } = "";
        public bool IsActive { get; set; } = true;
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    public class Campaign
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public long WorkspaceId { get; set; }
        public int CategoryId { get; set; }
        public int CampaignTypeId { get; set; }
        public string Name { get; set; } = "";
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public CampaignStatus? Status { get; set; }
        public bool IsActive { get; set; } = true;
        public long? TemplateId { get; set; }
        public long? WorkflowId { get; set; }
        public string? CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<Contacts.ContactGroup> Groups { get; set; } = new();
        public List<CampaignReminder> Reminders { get; set; } = new();
    }

    public class CampaignReminder
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public DateTime ReminderDate { get; set; }
    }

    public class CampaignReminderBackgroundJob
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public string? Email { get; set; }
        public string? JobId { get; set; }
        public long WorkflowId { get; set; }
        public long WorkspaceId { get; set; }
        public long NodeId { get; set; }
    }

    public class CampaignResponse
    {
        public long Id { get; set; }
        public Guid TenantId { get; set; }
        public long CampaignId { get; set; }
        public long WorkFlowId { get; set; }
        public long WorkspaceId { get; set; }
        public long NodeId { get; set; }
        public string? Email { get; set; }
        public long ReplyTypeId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
