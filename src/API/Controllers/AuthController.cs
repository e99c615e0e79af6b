using API.Controllers;
using Google.Apis.Auth;
using Hangfire;
using Infrastructure;
using Infrastructure.Services.Contract;
using Infrastructure.Services.Implementation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Models;
using Models.Db.Users;
using Models.Dto;
using Models.Dto.Auth;
using Models.VM;
using Newtonsoft.Json;
using Shared.Constant;
using Shared.Constant.Enums;
using Shared.Helper;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace API.Controllers;

/// <summary>
/// Account endpoints: register, password and Google login, logout, refresh, email verification, and
/// password reset, set and change. Mailed links carry encrypted JSON of {Email, Token}.
/// </summary>
[Route("api/auth")]
public class AuthController : BaseController
{
    private readonly AppSettingsDto options;
    private readonly IBackgroundJobClient backgroundJobClient;
    private readonly TokenValidationService tokenValidationService;
    private readonly IRoleService roleService;
    private readonly ISettingService settingService;
    private readonly IEmailService emailService;
    private readonly UserManager<ApplicationUser> userManager;
    private readonly ITenantService tenantService;
    private readonly IAuthTokenService authTokenService;
    private readonly IHostEnvironment hostEnvironment;

    public AuthController(
        IOptions<AppSettingsDto> options,
        IBackgroundJobClient backgroundJobClient,
        TokenValidationService tokenValidationService,
        IRoleService roleService,
        ISettingService settingService,
        IEmailService emailService,
        UserManager<ApplicationUser> userManager,
        ITenantService tenantService,
        IAuthTokenService authTokenService,
        IHostEnvironment hostEnvironment)
    {
        this.options = options.Value;
        this.backgroundJobClient = backgroundJobClient;
        this.tokenValidationService = tokenValidationService;
        this.roleService = roleService;
        this.settingService = settingService;
        this.emailService = emailService;
        this.userManager = userManager;
        this.tenantService = tenantService;
        this.authTokenService = authTokenService;
        this.hostEnvironment = hostEnvironment;
    }
    /// <summary>
    /// Creates a tenant and its first Admin, then queues the verification mail; the account cannot
    /// log in until verified.
    /// </summary>
    [HttpPost]
    [Route("register")]
    [AllowAnonymous]
    public async Task<IActionResult> Register([FromBody] RegisterVM vm)
    {
        try
        {
            if (!ModelState.IsValid)
                return BadRequest(new ResponseModel(400, new { ModelState }));
            // Checked before the tenant is added, so a duplicate email returns before any tenant
            // row is created.
            var isEmailExist = await userManager.FindByEmailAsync(vm.Email!);
            if (isEmailExist != null)
                return BadRequest(new ResponseModel(400, new { message = "Email already exist" }));
            // Every registration gets its own tenant, and the registrant becomes its Admin below.
            var tenantId = await tenantService.Add(new Tenant
            {
                Name = vm.OrganizationName
            });
            var user = new ApplicationUser
            {
                UserName = vm.Email,
                Email = vm.Email,
                FirstName = vm.FirstName,
                LastName = vm.LastName,
                PhoneNumber = vm.Phone,
                TenantId = tenantId,
                EmailConfirmed = false,
                Status = UserStatus.Inactive,
                AuthType = AuthType.Default
            };

            var result = await userManager.CreateAsync(user, vm.Password!);

            if (result.Succeeded)
            {
                await userManager.AddToRoleAsync(user, RolesName.Admin);
                user = await userManager.FindByEmailAsync(user.Email)!;
                // Saves default settings so CreateToken finds a settings row for this user.
                await settingService.Update(user!.Id, settingService.GetDefaultValues());
                // Runs in the background so mail delivery happens outside the request.
                backgroundJobClient.Enqueue(() => SendEmailConfirmation(user));

                return Ok(new ResponseModel(200, "Please verify your email to activate your account."));
            }

            return BadRequest(new ResponseModel(400, new { message = ResponseText.RegisterFailed }));
        }
        catch (Exception ex)
        {
            return BadRequest(new ResponseModel(400, new { message = ex.Message }));
        }
    }

    [HttpPost]
    [Route("login")]
    [AllowAnonymous]
    public async Task<object?> Login([FromBody] LoginVM vm)
    {
        if (!ModelState.IsValid)
            return BadRequest(new ResponseModel(400, new { ModelState }));

        var user = await userManager.FindByEmailAsync(vm.Email!);

        if (user == null)
            return BadRequest(new ResponseModel(400, new { message = "Email or password is incorrect" }));

        // Checked before Status, so a new registration (unconfirmed and Inactive) gets the
        // verification message, not the status one.
        if (!user.EmailConfirmed)
            return BadRequest(new ResponseModel(400, new { message = "Please verify your email address to activate your account. A confirmation email has been resent to your email address." }));

        // Any status other than Active is refused, and the enum name goes into the message, e.g.
        // "Your account has been Inactive".
        if (user.Status != UserStatus.Active)
            return BadRequest(new ResponseModel(400, new { message = $"Your account has been {user.Status}" }));

        if(await userManager.CheckPasswordAsync(user, vm.Password!))
        {
            var token = await CreateToken(user);

            return Ok(new ResponseModel(200, ResponseText.LoginSuccessfully, new { twostepAuthRequired = false, data = token! }));
        }
       
        return BadRequest(new ResponseModel(400, new { message = ResponseText.EmailOrPasswordIsIncorrect }));
    }

    [HttpPost("login-google")]
    [AllowAnonymous]
    public async Task<IActionResult> SignInWithGoogle([FromBody] GoogleAuthDto model)
    {
        if (string.IsNullOrEmpty(model.Token))
            return BadRequest(new { message = "Invalid Google token." });

        try
        {
            // Checks the Google ID token's signature, expiry and audience against GoogleClientId;
            // a failed check throws and ends in the 401 below.
            var payload = await GoogleJsonWebSignature.ValidateAsync(model.Token, new GoogleJsonWebSignature.ValidationSettings { Audience = new[] { options.GoogleClientId ?? string.Empty } });

            if (payload is null)
                return BadRequest(new ResponseModel(400, "Invalid Google sign-in request"));

            var isEmailExist = await userManager.FindByEmailAsync(payload.Email!);

            // Existing accounts are matched by email alone, whichever AuthType created them.
            if (isEmailExist is not null)
            {
                var token = await CreateToken(isEmailExist);
                return Ok(new ResponseModel(200, ResponseText.LoginSuccessfully, new { twostepAuthRequired = false, data = token! }));
            }

            var tenantId = await tenantService.Add(new Tenant
            {
                Name = "My Organization",
            });
            var user = new ApplicationUser
            {
                UserName = payload.Email,
                Email = payload.Email,
                FirstName = payload.GivenName,
                LastName =payload.FamilyName,
                TenantId = tenantId,
                EmailConfirmed = true,
                Status = UserStatus.Active,
                AuthType = AuthType.Google
            };

            // The configured InviteUserPassword becomes this account's password; a later reset
            // switches AuthType to Default.
            var result = await userManager.CreateAsync(user, options.InviteUserPassword ?? String.Empty);

            if (result.Succeeded)
            {
                await userManager.AddToRoleAsync(user, RolesName.Admin);
                await settingService.Update(user!.Id, settingService.GetDefaultValues());

                var token = await CreateToken(user);
                return Ok(new ResponseModel(200, ResponseText.LoginSuccessfully, new { data = token! }));
            }

            return Ok();
        }
        catch (Exception ex)
        {
            return Unauthorized(new
            {
                message = "Google authentication failed.",
                error = ex.Message
            });
        }
    }
    [HttpPost]
    [Route("logout")]
    [Authorize]
    public IActionResult Logout()
    {
        // Invalidate the token by adding it to the blocklist
        var token = Request.Headers["Authorization"].ToString().Replace("Bearer ", "");
        tokenValidationService.BlocklistToken(token); // Invalidate the token
        return Ok(new ResponseModel(200,ResponseText.LogoutSuccessfully));
    }

    [HttpPost]
    [Route("refreshToken")]
    public async Task<ActionResult<ResponseModel>> RefreshToken([FromBody] AuthToken refreshToken)
    {
        string? userId = string.Empty;
        try
        {
             // A throw is reported as an expired session, an empty id as an invalid refresh token.
             userId = await authTokenService.ValidateAndRemoveRefreshToken(refreshToken);
        }
        catch (Exception)
        { 
          return Unauthorized(new ResponseModel(401, new {message = ResponseText.SessionExpired }));
        }

        if (string.IsNullOrEmpty(userId))
        {
            return Unauthorized(new ResponseModel(401, ResponseText.InvalidRefreshToken));
        }

        var user = await userManager.FindByIdAsync(userId);
        if (user == null)
        {
            return Unauthorized(new ResponseModel(401, ResponseText.UserNotFound));
        }
        var token = await CreateToken(user);
        return Ok(new ResponseModel(200, new { data = token! }));
    }

    [HttpPut]
    [Route("verify-account")]
    [AllowAnonymous]
    public async Task<IActionResult> EmailConfirmation([FromBody] AuthTokenVM token)
    {
        if (token is null)
            return BadRequest(new ResponseModel(400, new { message = ResponseText.TokenInValid }));

        string tokenDecrypt = string.Empty;

        try
        {
            // Reverses what SendEmailConfirmation builds: the link carries Uri-escaped, encrypted
            // JSON of {Email, Token}. Any decrypt failure is answered with 400 rather than thrown.
            tokenDecrypt = EncryptionHelper.Decrypt(Uri.UnescapeDataString(token.Token!));
        }
        catch (Exception)
        {
            return BadRequest(new ResponseModel(400, new { message = "Token is invalid" }));
        }
        AuthVerificationVM? model = JsonConvert.DeserializeObject<AuthVerificationVM>(tokenDecrypt);

        if (model == null || string.IsNullOrEmpty(model.Token))
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.TokenInValid }));
        }

        var user = await userManager.FindByEmailAsync(model.Email!);
        if (user == null)
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.UserNotFound }));
        }

        // FindByEmailAsync matches on the normalized email, but Equals is ordinal and
        // case-sensitive, so a token whose email differs from the stored one only in case is
        // rejected here.
        if (!user.Email!.Equals(model.Email))
        {
            return BadRequest(new ResponseModel(400, new { message = "Token is invalid" }));
        }
        if (user != null)
        {
            var result = await userManager.ConfirmEmailAsync(user, model.Token!);
            if (result.Succeeded)
            {
                // ConfirmEmailAsync sets and saves EmailConfirmed only; Status is a separate field
                // and needs its own UpdateAsync.
                user.Status = UserStatus.Active;
                await userManager.UpdateAsync(user);
                return Ok(new ResponseModel(200, "Email verified successfully"));
            }
            return BadRequest(new ResponseModel(400, new { message = ResponseText.RegisterFailed }));
        }

        return BadRequest(new ResponseModel(400, new { message = ResponseText.UserNotFound }));
    }

    [HttpPost]
    [AllowAnonymous]
    [Route("forgot-password")]
    public async Task<IActionResult> ForgotPassword(ForgotPasswordVM model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(new ResponseModel(400, new { ModelState }));
        }

        var user = await userManager.FindByEmailAsync(model.Email!);

        if (user is null)
        {
            // Same answer as when the user exists, so the response does not show which emails are
            // registered.
            return Ok(new ResponseModel(200, "We've sent a password reset link to your email. Check your inbox to continue."));
        }

        // Queued, so the response does not wait on mail delivery.
        backgroundJobClient.Enqueue(() => SendForgotPasswordEmail(user));
        return Ok(new ResponseModel(200, "We've sent a password reset link to your email. Check your inbox to continue."));
    }

    [HttpPost]
    [AllowAnonymous]
    [Route("reset-password")]
    public async Task<IActionResult> ResetPassword(ResetPasswordVM model)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(new ResponseModel(400, new { ModelState }));
        }

        if (string.IsNullOrEmpty(model.Token))
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.ResetPasswordTokenInValid }));
        }

        string tokenDecrypt = string.Empty;

        try
        {
            tokenDecrypt = EncryptionHelper.Decrypt(Uri.UnescapeDataString(model.Token));
        }
        catch (Exception)
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.ResetPasswordTokenInValid }));
        }

        AuthVerificationVM? verificationVM = JsonConvert.DeserializeObject<AuthVerificationVM>(tokenDecrypt);

        if (verificationVM == null)
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.ResetPasswordTokenInValid }));
        }

        var user = await userManager.FindByEmailAsync(verificationVM.Email!);
        if (user is null)
        {
            return Ok(new ResponseModel(200, true)); // It's safe to return true, because if user not exit and do some attack then they will not know what is wrong
        }


        var resetResult = await userManager.ResetPasswordAsync(user, verificationVM.Token!, model.Password!);

        if (resetResult.Succeeded)
        {
            // After a reset, a Google-created account is treated as Default, since it now has a
            // password chosen by the user.
            if(user.AuthType == AuthType.Google)
            {
                user.AuthType = AuthType.Default;
                await userManager.UpdateAsync(user);
            }

            // A reset that succeeded through the mailed link also confirms the email: a
            // confirmation token is generated and consumed at once. Status is left as it is, so an
            // account still Inactive stays refused by Login.
            if (!user.EmailConfirmed)
            {
                var token = await userManager.GenerateEmailConfirmationTokenAsync(user);
                await userManager.ConfirmEmailAsync(user, token);
            }

            backgroundJobClient.Enqueue(() => SendResetPasswordEmail(user));

            return Ok(new ResponseModel(200, "Your password has been updated successfully"));
        }
        
        return BadRequest(new ResponseModel(400, new { message = ResponseText.ResetPasswordFailed }));
    }

    [HttpPost]
    [Route("set-password")]
    [AllowAnonymous]
    public async Task<IActionResult> InvitationAccept(InvitationAcceptedVM vm)
    {
        
        if (!ModelState.IsValid)
        {
            return BadRequest(new ResponseModel(400, ModelState));
        }

        if (string.IsNullOrEmpty(vm.Token))
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.TokenInValid }));
        }

        string tokenDecrypt = string.Empty;

        try
        {
            tokenDecrypt = EncryptionHelper.Decrypt(Uri.UnescapeDataString(vm.Token));
        }
        catch (Exception)
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.ResetPasswordTokenInValid }));
        }
        AuthVerificationVM? model = JsonConvert.DeserializeObject<AuthVerificationVM>(tokenDecrypt);

        if (model == null || string.IsNullOrEmpty(model.Token))
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.TokenInValid }));
        }

        var user = await userManager.FindByEmailAsync(model.Email!);
        if (user is null)
        {
            return BadRequest(new ResponseModel(400, new { message = ResponseText.UserNotFound  }));
        }

        // Only InvitationPending accounts pass, so once the invitation is accepted and the status
        // is Active, the same link is refused.
        if (user.Status != UserStatus.InvitationPending)
        {
            return BadRequest(new ResponseModel(400, new { message = $"Your account has been {user.Status}" }));
        }

        // model.Token must be an Identity password-reset token for this user; it is consumed here
        // to set the first password.
        var resetResult = await userManager.ResetPasswordAsync(user, model.Token, vm.Password!);
        if (resetResult.Succeeded)
        {
            user.Status = UserStatus.Active;
            user.EmailConfirmed = true; // If user accept invitation then assume email has been confirmed
             
            resetResult = await userManager.UpdateAsync(user);
            if (resetResult.Succeeded)
            {
                return Ok(new ResponseModel(200, "Password set successfully"));
            }
        }

        return BadRequest(new ResponseModel(400, new { message = ResponseText.InvitationIsNotAccepted }));
    }
    /// <summary>
    /// Same C# name as the reset-password action but a different route; the two inputs come from
    /// the request, not the body model.
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("changePassword")]
    public async Task<IActionResult> ResetPassword(string email, string newPassword)
    {
        var user = await userManager.FindByEmailAsync(email);

        // The email must belong to the caller (UserId), so only one's own password can be changed.
        if (user is null || user.Id != UserId)
            return BadRequest(new ResponseModel(400, new { message = ResponseText.UserNotFound }));

        // A fresh reset token sets the new password directly; ResetPasswordAsync still runs the
        // password validators.
        var token = await userManager.GeneratePasswordResetTokenAsync(user);

        var resetResult = await userManager.ResetPasswordAsync(user, token, newPassword);

        if (resetResult.Succeeded)
        {
            return Ok(new ResponseModel(200, "Your password has been updated successfully"));
        }

        return BadRequest(new ResponseModel(400, new { message = ResponseText.ResetPasswordFailed }));
    }


    #region - Non Action Methods -

    /// <summary>
    /// Builds the JWT payload from the user's stored date/time settings and roles, then gets the
    /// access and refresh tokens. Missing config falls back to Expiry 1 and RefreshTokenExpiry 15;
    /// a non-numeric value makes Convert.ToInt32 throw.
    /// </summary>
    [NonAction]
    private async Task<AuthToken> CreateToken(ApplicationUser user)
    {
        var settings = await settingService.Get(user.Id);
        string dateTimeFormat = string.Empty;
        if (settings != null)
        {
            // Falls back to the default format when the user has no saved settings.
            dateTimeFormat = DateFormatter.Get(settings.DateFormat, settings.TimeFormat);
        }
        else
        {
            dateTimeFormat = DateFormatter.GetDefault();
        }
        var roles = await userManager.GetRolesAsync(user);
        JwTokenPayLoad payLoad = new()
        {
            Audience = options?.Jwt?.Audience ?? string.Empty,
            Expiry = string.IsNullOrEmpty(options?.Jwt?.Expiry) ? 1 : Convert.ToInt32(options?.Jwt?.Expiry),
            Issuer = options?.Jwt?.Issuer ?? string.Empty,
            JwtKey = options?.Jwt?.Key ?? "<jwt-signing-key-placeholder>", // Update this with your secret key
            UserEmail = user?.Email ?? string.Empty,
            UserId = user?.Id ?? string.Empty,
            UserName = (user?.FirstName ?? string.Empty) + " " + (user?.LastName ?? string.Empty),
            TenantId = user?.TenantId ?? Guid.Empty,
            Timezone = settings?.Timezone,
            DateTimeFormat = dateTimeFormat,
            Roles = roles,
        };

        var authToken = await authTokenService.CreateTokens(user.Id, string.IsNullOrEmpty(options?.Jwt?.RefreshTokenExpiry) ? 15 : Convert.ToInt32(options?.Jwt?.RefreshTokenExpiry), payLoad);

        return authToken;
    }
    /// <summary>
    /// Public because Hangfire only runs public methods; [NonAction] keeps it off the routing
    /// table. Hangfire serializes the user argument into the job, so the job works on that stored
    /// snapshot, not on the tracked entity.
    /// </summary>
    [NonAction]
    public async Task SendEmailConfirmation(ApplicationUser user)
    {
        var emailConfirmationToken = await userManager.GenerateEmailConfirmationTokenAsync(user);

        var encryptionToken = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new AuthVerificationVM
        {
            Email = user?.Email ?? string.Empty,
            Token = emailConfirmationToken
        }));
        var baseUrl = options.AppBaseUrl + "/auth/verify-account";
        // Escaped so the encrypted text survives as a query value; the receiving endpoints
        // unescape it before Decrypt.
        var url = $"{baseUrl}?token={Uri.EscapeDataString(encryptionToken)}";

        var parameters = new Dictionary<string, string>
        {
            { "apiUrl", options.AppBaseUrl + "/EmailTemplates" },
            { "userName", user?.FirstName + " " + user?.LastName },
            { "href", url }
        };
        await emailService.SendEmailWithTemplate(new EmailTemplateDataDto(
            subject: "Email Confirmation",
            toEmail: user?.Email ?? string.Empty,
            path: Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
            templateName: "verifyaccount.html",
            parameters: parameters));
    }

    [NonAction]
    public async Task SendForgotPasswordEmail(ApplicationUser user)
    {
        // Generated when the job runs, not when the request came in.
        var emailConfirmationToken = await userManager.GeneratePasswordResetTokenAsync(user);

        var encryptionToken = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new AuthVerificationVM
        {
            Email = user.Email ?? string.Empty,
            Token = emailConfirmationToken
        }));

        // The link must carry the same encrypted {Email, Token} format that ResetPassword
        // decrypts.
        var baseUrl = options.AppBaseUrl + "/auth/reset-password";
        var url = $"{baseUrl}?token={Uri.EscapeDataString(encryptionToken)}";

        var parameters = new Dictionary<string, string>
        {
            { "apiUrl", options.AppBaseUrl + "/EmailTemplates" },
            { "userName", user.FirstName + " " + user.LastName },
            { "href", url}
        };

        await emailService.SendEmailWithTemplate(new EmailTemplateDataDto(
            subject: "Reset Password",
            toEmail: user?.Email ?? string.Empty,
            path: Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
            templateName: "reset-password.html",
            parameters: parameters));
    }
    /// <summary>
    /// Sent only after a successful reset; it carries no token, just a link to the login page.
    /// </summary>
    [NonAction]
    public async Task SendResetPasswordEmail(ApplicationUser user)
    {
        var url = options.AppBaseUrl + "/auth/login";

        var parameters = new Dictionary<string, string>
        {
            { "apiUrl", options.AppBaseUrl + "/EmailTemplates" },
            { "userName", user.FirstName + " " + user.LastName },
            { "href", url },
        };

        await emailService.SendEmailWithTemplate(new EmailTemplateDataDto(
            subject: "Password reset",
            toEmail: user?.Email ?? string.Empty,
            path: Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"),
            templateName: "password-reset.html",
            parameters: parameters));
    }

    #endregion
}
