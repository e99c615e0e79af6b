using Models.Db.Campaigns;
using Models.VM;

namespace Models.Dto
{
    public class EmailTemplateDataDto
    {
        public string Subject { get; }
        public string ToEmail { get; }
        public string Path { get; }
        public string TemplateName { get; }
        public Dictionary<string, string>? Parameters { get; }

        public EmailTemplateDataDto(string subject, string toEmail, string path, string templateName, Dictionary<string, string>? parameters = null)
        {
            Subject = subject;
            ToEmail = toEmail;
            Path = path;
            TemplateName = templateName;
            Parameters = parameters;
        }
    }

    public class CampaignEmailDto
    {
        public string? PlanHtml { get; set; }
        public List<string> ReceiverEmails { get; set; } = new();
        public string? Subject { get; set; }
    }
}

namespace Models.Dto.Auth
{
    public class JwTokenPayLoad
    {
        public string Audience { get; set; } = "";
        public int Expiry { get; set; }
        public string Issuer { get; set; } = "";
        public string JwtKey { get; set; } = "";
        public string UserEmail { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public Guid TenantId { get; set; }
        public string? Timezone { get; set; }
        public string? DateTimeFormat { get; set; }
        public IList<string> Roles { get; set; } = new List<string>();
    }

    public class AuthToken
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
    }

    public class GoogleAuthDto
    {
        public string? Token { get; set; }
    }
}

namespace Models.Dto.Tenant
{
    public class TenantDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }
}

namespace Models.Dto.Users
{
    public class UserDto
    {
        public string? Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
    }
}

namespace Models.Dto.CustomField
{
    public class CustomFieldTableDisplayFieldsDto
    {
        public long Id { get; set; }
        public bool IsDisplay { get; set; }
    }
}

namespace Models.Dto.Campaign
{
    public class CampaignReminderDto
    {
        public DateTime ReminderDate { get; set; }
    }

    public class CampaignLiveDto
    {
        public string? EmailTemplate { get; set; }
        public string? EmailSubject { get; set; }
        public List<string> AudienceEmails { get; set; } = new();
        public string AudienceEmail { get; set; } = "";
        public List<CampaignReminderDto> CampaignReminder { get; set; } = new();
        public CampaignResponse CampaignResponse { get; set; } = new();
    }
}
