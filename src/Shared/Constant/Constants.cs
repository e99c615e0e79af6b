namespace Shared.Constant
{
    public static class RolesName
    {
        public const string Admin = "Admin";
        public const string AdminStaff = "AdminStaff";
    }

    public static class UserRolesName
    {
        public const string AdminRole = RolesName.Admin;
    }

    public static class RoleAccesses
    {
        public static readonly string[] Permissions = { "Workspace", "Contact", "CustomField", "Configuration", "Template", "Workflow", "Campaign", "Team", "Roles", "Settings" };
    }

    public static class AllowedFileExtensions
    {
        public static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
    }

    public static class TimezoneData
    {
        public static readonly IEnumerable<object> Timezones = TimeZoneInfo.GetSystemTimeZones().Select(x => new { x.Id, x.DisplayName }).ToList();
    }

    public static class ResponseText
    {
        public const string RegisterFailed = "Registration failed, please try again";
        public const string LoginSuccessfully = "Login successfully";
        public const string EmailOrPasswordIsIncorrect = "Email or password is incorrect";
        public const string LogoutSuccessfully = "Logout successfully";
        public const string SessionExpired = "Your session has expired, please login again";
        public const string InvalidRefreshToken = "Invalid refresh token";
        public const string UserNotFound = "User not found";
        public const string TokenInValid = "Token is invalid";
        public const string ResetPasswordTokenInValid = "Reset password token is invalid";
        public const string ResetPasswordFailed = "Reset password failed, please try again";
        public const string InvitationIsNotAccepted = "Invitation is not accepted, please try again";
        public const string SomethingGoesWrong = "Something goes wrong, Please try again";
        public const string CurrentPasswordIncorrect = "Current password is incorrect";
        public const string ProfileUpdated = "Profile has been updated successfully";
        public const string InvalidInputData = "Invalid input data";
        public const string PleaseSelectAccessForRoles = "Please select access for the role";
        public const string RoleAlreadyExist = "Role already exist";
        public const string AddingDataHasBeenFailed = "Adding data has been failed";
        public const string UpdatingDataHasBeenFailed = "Updating data has been failed";
        public const string DeletingDataHasBeenFailed = "Deleting data has been failed";
        public const string EmailAlreadyExist = "Email already exist";
        public const string InvalidRole = "Invalid role";
        public const string DeleteFailed = "Delete failed, please try again";
        public const string CodeInValid = "Code is invalid";
    }
}
