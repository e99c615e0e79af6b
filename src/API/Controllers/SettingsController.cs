/*
 * Serves the signed-in user's settings: a fixed timezone list for dropdowns, the caller's saved
 * settings, and an update endpoint. The update saves the settings and then issues fresh tokens
 * through IAuthTokenService. The token payload carries the just-submitted timezone and date-time
 * format, so the client can switch to tokens that reflect the new settings straight away. The
 * caller's UserId from the base controller selects whose settings are read or written.
 */
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Models;
using Models.Db.Users;
using Models.Dto.Auth;
using Models.VM;
using Shared.Constant;
using Shared.Helper;

namespace API.Controllers
{
    [Route("api/settings")]
    [Authorize]
    public class SettingsController(ISettingService settingService,UserManager<ApplicationUser> userManager, IOptions<AppSettingsDto> options, IAuthTokenService authTokenService) : BaseController
    {
        private readonly ISettingService settingService = settingService;
        private readonly UserManager<ApplicationUser> userManager = userManager;
        private readonly IAuthTokenService authTokenService = authTokenService;
        private readonly AppSettingsDto options = options.Value;

        [HttpGet("ddl")]
        public IActionResult GetDDL()
        {
            return Ok(new ResponseModel(StatusCodes.Status200OK,TimezoneData.Timezones));
        }

        [HttpGet("")]
        public async Task<IActionResult> Get()
        {
            return Ok(new ResponseModel(StatusCodes.Status200OK, await settingService.Get(UserId)));
        }

        [HttpPost("")]
        public async Task<IActionResult> Update(SettingsVM vm)
        {
            var res = await settingService.Update(UserId, vm);
            var user = await userManager.FindByIdAsync(UserId);
            // A single date-time format is derived from the submitted date and time formats so it
            // can travel in the token payload.
            var dateTimeFormat = DateFormatter.Get(vm.DateFormat, vm.TimeFormat);

            var roles = await userManager.GetRolesAsync(user);
            // The payload mixes JWT configuration, the stored user, the user's current roles and
            // the new settings values. An empty Expiry setting falls back to 1, and a non-numeric
            // one makes Convert.ToInt32 throw a FormatException. The name is always FirstName, a
            // space and LastName, so a user with neither name gets a single space.
            var payLoad = new JwTokenPayLoad
            {
                Audience = options?.Jwt?.Audience ?? string.Empty,
                Expiry = string.IsNullOrEmpty(options?.Jwt?.Expiry) ? 1 : Convert.ToInt32(options?.Jwt?.Expiry),
                Issuer = options?.Jwt?.Issuer ?? string.Empty,
                JwtKey = options?.Jwt?.Key ?? "JWT_KEY_PLACEHOLDER",
                UserEmail = user?.Email ?? string.Empty,
                UserId = user?.Id ?? string.Empty,
                UserName = (user?.FirstName ?? string.Empty) + " " + (user?.LastName ?? string.Empty),
                TenantId = user?.TenantId ?? Guid.Empty,
                Timezone = vm.Timezone,
                DateTimeFormat = dateTimeFormat,
                Roles = roles
            };
            // Uses the same fallback rule as Expiry: an unset RefreshTokenExpiry becomes 15, and a
            // non-numeric value throws.
            var refreshTokenExpiry = string.IsNullOrEmpty(options?.Jwt?.RefreshTokenExpiry) ? 15 : Convert.ToInt32(options?.Jwt?.RefreshTokenExpiry);
            var authTokens = await authTokenService.CreateTokens(user.Id, refreshTokenExpiry, payLoad);
            // The settings update result alone picks the status. False gives 400
            // SomethingGoesWrong, and true gives 200 with the tokens wrapped under "response".
            return !res ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.SomethingGoesWrong })) : Ok(new ResponseModel(StatusCodes.Status200OK, "Organization details has been updated successfully",new { response = authTokens }));
        }
    }
}
