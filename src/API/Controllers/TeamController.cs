/*
 * Manages the members of the caller's tenant: listing them, inviting, editing names and roles,
 * deleting, switching between active and inactive, and sending invitation emails. Every endpoint
 * that targets an existing user first loads that user. It rejects the user with the same
 * UserNotFound response when it is missing or belongs to another tenant. An invitation creates an
 * unconfirmed user with the configured invite password. The user gets AdminStaff plus the chosen
 * role and default settings, and a Hangfire job then runs SendInviteEmail, which resending calls
 * directly. Role edits keep AdminStaff and swap out the other roles.
 */
using Hangfire;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Models;
using Models.Db.Roles;
using Models.Db.Users;
using Models.Dto;
using Models.VM;
using Newtonsoft.Json;
using Shared.Constant;
using Shared.Helper;
using UserStatus = Shared.Constant.Enums.UserStatus;

namespace API.Controllers
{
    [Route("api/team")]
    [Authorize]
    public class TeamController(UserManager<ApplicationUser> userManager, 
        RoleManager<UserRoles> roleManager, IBackgroundJobClient backgroundJobClient,
        ISettingService settingService,IHostEnvironment hostEnvironment, IEmailService emailService,ITeamService teamService,IRoleService roleService, IOptions<AppSettingsDto> options) : BaseController
    {
        private readonly UserManager<ApplicationUser> userManager = userManager;
        private readonly RoleManager<UserRoles> roleManager = roleManager;
        private readonly IBackgroundJobClient backgroundJobClient = backgroundJobClient;
        private readonly ISettingService settingService = settingService;
        private readonly IHostEnvironment hostEnvironment = hostEnvironment;
        private readonly IEmailService emailService = emailService;
        private readonly ITeamService teamService = teamService;
        private readonly IRoleService roleService = roleService;
        /// <summary>
        /// Options are read once per controller instance; later configuration reloads do not reach
        /// this instance.
        /// </summary>
        private readonly AppSettingsDto options = options.Value;

        [HttpGet]
        [Route("ddl")]
        public async Task<IActionResult> GetAll()
        {
            // This is the lightweight list for dropdowns, scoped to the caller's tenant and user.
            var users = await teamService.GetAll(TenantId, UserId);
            return Ok(new ResponseModel(users));
        }

        [HttpGet]
        [Route("")]
        public async Task<IActionResult> GetAll(string searchTerm,int status = 0, int filterBy = 1, int currentPage = 1, int pageSize = 10)
        {
            // Query parameters become a SearchPage with defaults status 0, filterBy 1, page 1 and
            // size 10. Timezone and DateTimeFormat come from the base controller and are passed so
            // the service can format dates for the caller.
            var res = await teamService.GetAll(TenantId, UserId, userManager,roleManager,
               new SearchPage
               {
                   FilterBy = filterBy,
                   CurrentPage = currentPage,
                   SearchTerm = searchTerm,
                   PageSize = pageSize,
                   Status = status
               },
               Timezone, DateTimeFormat);
            return Ok(new ResponseModel(StatusCodes.Status200OK, res));
        }

        [HttpPost]
        [Route("")]
        public async Task<IActionResult> Add(TeamVM vm)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidInputData }));
            }
            // The email lookup takes no tenant, so an address already used in any tenant is
            // rejected here.
            var user = await userManager.FindByEmailAsync(vm.Email);
            if (user is not null)
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.EmailAlreadyExist }));
            }
            // The role id is resolved within the caller's tenant, so a role from another tenant
            // counts as invalid.
            var role = await roleService.GetRoleNameById(vm.RoleId,TenantId);
            if(role is null)
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidRole }));
            }
            // The new user starts with the email as username, EmailConfirmed false and status
            // InvitationPending. The inviter is recorded as ParentId, and the user is placed in
            // the caller's tenant.
            user = new ApplicationUser
            {
                UserName = vm.Email,
                Email = vm.Email,
                FirstName = vm.FirstName,
                LastName = vm.LastName,
                EmailConfirmed = false,
                Status = UserStatus.InvitationPending,
                ParentId = UserId,
                TenantId = TenantId
            };
            // Creation uses the shared invite password, or an empty string when it is unset; the
            // invitee chooses a password later through the reset-token link.
            var createUser = await userManager.CreateAsync(user, options.InviteUserPassword ?? "");
            // If creation fails or the role has no name, control falls through to the final
            // BadRequest, which returns the IdentityResult itself as the message.
            if (createUser.Succeeded && !string.IsNullOrEmpty(role.Name))
            {
                // Every invited member gets AdminStaff, and res is then overwritten, so only the
                // second AddToRoleAsync result decides the response.
                var res = await userManager.AddToRoleAsync(user, RolesName.AdminStaff);
                res = await userManager.AddToRoleAsync(user, role.Name);
                // Default settings are stored for the new user.
                await settingService.Update(user.Id, settingService.GetDefaultValues());
                // Hangfire records the call with its arguments (user, role display name, inviter's
                // name) and runs it later on a worker, so this response does not wait for the
                // email.
                backgroundJobClient.Enqueue(() => SendInviteEmail(user,role.DisplayName ?? string.Empty, UserName));
                // On success the message reads like "First Last has been successfully invited as
                // Manager", using the role's display name.
                return !res.Succeeded ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidRole })) : Ok(new ResponseModel(StatusCodes.Status200OK, $"{vm.FirstName ?? string.Empty} {vm.LastName ?? string.Empty} has been successfully invited as {role.DisplayName}"));
            }
            return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = createUser }));
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> Update([FromRoute] string id, TeamUserUpdateVM vm)
        {
            if (string.IsNullOrEmpty(id))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidInputData }));
            }

            var user = await userManager.FindByIdAsync(id);
            if (user is null || !user.TenantId.Equals(TenantId))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.UserNotFound }));
            }

            user.FirstName = vm.FirstName;
            user.LastName = vm.LastName;
            // The name change is saved before the role is checked, so a later InvalidRole response
            // does not undo it.
            var updateRes = await userManager.UpdateAsync(user);
            var role = await roleService.GetRoleNameById(vm.RoleId, TenantId);
            if (role is null)
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidRole }));
            }
            var roles = await userManager.GetRolesAsync(user);
            var roleRes = IdentityResult.Success;
            // If the user already holds the requested role, no role calls are made and roleRes
            // stays Success.
            if (!roles.Contains(role.Name ?? string.Empty))
            {
                // Every role except AdminStaff is removed, and the new role is added only if that
                // removal succeeded.
                roleRes = await userManager.RemoveFromRolesAsync(user, roles.Where(x => x != RolesName.AdminStaff));
                if (roleRes.Succeeded && !string.IsNullOrEmpty(role.Name))
                {
                    roleRes = await userManager.AddToRoleAsync(user, role.Name);
                }
            }

            // A failure in either the profile update or the role change yields the InvalidRole
            // message.
            return !updateRes.Succeeded || !roleRes.Succeeded ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidRole })) : Ok(new ResponseModel(StatusCodes.Status200OK, new { message = "Team member updated successfully" }));
        }

        [HttpPost]
        [Route("resend-invite")]
        public async Task<IActionResult> ResendInvite([FromQuery] string email)
        {
            // IsNullOrWhiteSpace already covers null and empty input, so blank or whitespace-only
            // emails get 400.
            if(string.IsNullOrEmpty(email) || string.IsNullOrWhiteSpace(email))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidInputData }));
            }
            var user = await userManager.FindByEmailAsync(email);
            if (user is null || !user.TenantId.Equals(TenantId))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.UserNotFound }));
            }
            var roles = await userManager.GetRolesAsync(user);
            var roleName = string.Empty;
            if (roles != null && roles.Any())
            {
                // The first role other than AdminStaff supplies the display name. If none exists
                // or the lookup finds nothing, roleName stays empty.
                var role = await roleService.GetByName(roles.FirstOrDefault(x => x != RolesName.AdminStaff) ?? string.Empty);
                if (role is not null)
                {
                    roleName = role.DisplayName;
                }
            }
            // The email is awaited here rather than queued, so a failure while sending it surfaces
            // in this request.
            await SendInviteEmail(user, roleName, UserName);
            return Ok(new ResponseModel(StatusCodes.Status200OK, "Your invitation email has been successfully resent"));
        }

        [HttpDelete]
        [Route("{id}")]
        public async Task<IActionResult> Delete([FromRoute] string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidInputData }));
            }

            var user = await userManager.FindByIdAsync(id);
            if(user is null || !user.TenantId.Equals(TenantId))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.UserNotFound }));
            }

            var res = await userManager.DeleteAsync(user);
            return !res.Succeeded ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, ResponseText.DeleteFailed)) : Ok(new ResponseModel(StatusCodes.Status200OK, "Team member has been deleted successfully"));
        }

        [HttpDelete]
        [Route("bulk")]
        public async Task<IActionResult> BulkDelete([FromBody]string[] ids)
        {
            // An empty array is rejected before any lookup.
            if (!ids.Any())
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.InvalidInputData }));
            }
            var isSuccess = true;

            // Ids are processed one at a time. A missing or foreign id stops the loop with 400,
            // but users deleted earlier in the loop stay deleted.
            foreach (var id in ids)
            {
                var user = await userManager.FindByIdAsync(id);
                if (user is null || !user.TenantId.Equals(TenantId))
                {
                    return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.UserNotFound }));
                }

                var res = await userManager.DeleteAsync(user);
                // The &= keeps the loop going after a failed delete while still marking the whole
                // request as failed.
                isSuccess &= res.Succeeded;
            }

            
            return !isSuccess ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, ResponseText.DeleteFailed)) : Ok(new ResponseModel(StatusCodes.Status200OK, "Team members has been deleted successfully"));
        }

        /// <summary>
        /// The bool route constraint maps, for example, POST api/team/{id}/true to activate and
        /// .../false to deactivate.
        /// </summary>
        [HttpPost("{id}/{status:bool}")]
        public async Task<IActionResult> MakeActive([FromRoute] string id, [FromRoute] bool status)
        {
            var user = await userManager.FindByIdAsync(id);
            if (user is null || !user.TenantId.Equals(TenantId))
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = ResponseText.UserNotFound }));
            }
            // Pending invitations are locked; only users who are already active or inactive can be
            // toggled.
            if(user.Status == UserStatus.InvitationPending)
            {
                return BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = "The user’s status can’t be changed while their invitation is pending" }));
            }
            user.Status = status ? UserStatus.Active : UserStatus.Inactive;
            var res = await userManager.UpdateAsync(user);
            // The message uses the enum name, for example "First Last has been Inactive
            // successfully".
            return !res.Succeeded ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest, new { message = "Invalid Status" })) : Ok(new ResponseModel(StatusCodes.Status200OK, $"{user.FirstName} {user.LastName} has been {user.Status} successfully"));
        }

        /// <summary>
        /// The method is public so Hangfire can invoke it, and [NonAction] keeps MVC from exposing
        /// it as an endpoint.
        /// </summary>
        [NonAction]
        public async Task SendInviteEmail(ApplicationUser user,string roleName,string invitedBy)
        {
            // A password-reset token serves as the invitation credential that the set-password
            // page redeems.
            var resetToken = await userManager.GeneratePasswordResetTokenAsync(user);

            // The email and token are serialized to JSON and encrypted together, and the result
            // travels as the token query value.
            var param = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(new AuthVerificationVM
            {
                Email = user.Email ?? string.Empty,
                Token = resetToken
            }));
            var url = options.AppBaseUrl + "/auth/set-password";
            var name = user.FirstName + " " + user.LastName;
            // Each query value goes through Uri.EscapeDataString so spaces in names and reserved
            // characters in the encrypted text survive in the link.
            var href = $@"{url}?name={Uri.EscapeDataString(name)}&email={Uri.EscapeDataString(user.Email ?? string.Empty)}&role={Uri.EscapeDataString(roleName)}&token={Uri.EscapeDataString(param)}";
            // These keys are the placeholders filled into the setup-profile.html template.
            var paramDictionary = new Dictionary<string, string>
            {
                { "apiUrl",options.AppBaseUrl + "/EmailTemplates"},
                { "userName",user.FirstName + " " + user.LastName},
                { "href",href},
                { "roleName",roleName},
                { "invitedBy",invitedBy}
            };
            // The template is loaded from wwwroot/EmailTemplates under the content root and sent
            // to the user's email, or to an empty address when none is set.
            await emailService.SendEmailWithTemplate(new EmailTemplateDataDto(
                "Email Confirmation", user.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "setup-profile.html", paramDictionary)
                );
        }
    }
}
