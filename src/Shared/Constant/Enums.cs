namespace Shared.Constant.Enums
{
    public enum UserStatus { Active = 1, Inactive, InvitationPending }
    public enum AuthType { Default, Google }
    public enum CampaignStatus { Active, DeActive }
}

namespace Shared.Constant
{
    public enum Campaign_Type { Regular = 1, Automated = 2 }
}
