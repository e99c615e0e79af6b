namespace Models
{
    public class ResponseModel
    {
        public int StatusCode { get; set; }
        public string? Message { get; set; }
        public object? Data { get; set; }

        /// <summary>
        /// Message stays null unless the three-argument constructor is used.
        /// </summary>
        public ResponseModel(int statusCode, object data) { StatusCode = statusCode; Data = data; }
        public ResponseModel(int statusCode, string message, object data) { StatusCode = statusCode; Message = message; Data = data; }
        /// <summary>
        /// Defaults the status code to 200.
        /// </summary>
        public ResponseModel(object data) : this(200, data) { }
    }

    public class ErrorModel<T>
    {
        public T Message { get; set; }
        public ErrorModel(T message) => Message = message;
    }

    public class SearchPage
    {
        /// <summary>
        /// When the caller sends nothing, paging starts at page 1 with 10 items and FilterBy 1.
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        public int PageSize { get; set; } = 10;
        public string? SearchTerm { get; set; }
        public int FilterBy { get; set; } = 1;
        public int Status { get; set; }
    }

    public class CampaignSearchPage : SearchPage
    {
        public int CampaignTypeId { get; set; }
        public int CategoryId { get; set; }
    }

    public class PagedResult<T>
    {
        public List<T> Items { get; set; } = new();
        /// <summary>
        /// TotalCount is kept separately from Items, which holds only the current page.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public static class Enums
    {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a member.
        /// </summary>
        public enum ConfigurationType { Department = 1, Designation = 2, Industry = 3, Source = 4 }
    }

    public class AppSettingsDto
    {
        public string? AppBaseUrl { get; set; }
        public string? ApiBaseUrl { get; set; }
        public string? InviteUserPassword { get; set; }
        public string? GoogleClientId { get; set; }
        /// <summary>
        /// Jwt may be null. Smtp and GoogleCloud are always initialised.
        /// </summary>
        public JwtSettings? Jwt { get; set; }
        public SmtpSettings Smtp { get; set; } = new();
        public GoogleCloudSettings GoogleCloud { get; set; } = new();

        public class JwtSettings
        {
            public string? Key { get; set; }
            public string? Issuer { get; set; }
            public string? Audience { get; set; }
            public string? Expiry { get; set; }
            public string? RefreshTokenExpiry { get; set; }
        }

        public class SmtpSettings
        {
            /// <summary>
            /// Without configuration, mail goes to localhost on port 25 without SSL and with an
            /// empty From.
            /// </summary>
            public string Host { get; set; } = "localhost";
            public int Port { get; set; } = 25;
            public string From { get; set; } = "";
            public string? UserName { get; set; }
            public string? Password { get; set; }
            public bool EnableSsl { get; set; }
        }

        public class GoogleCloudSettings
        {
            public string? BucketName { get; set; }
            public string? BaseUri { get; set; }
        }
    }
}
