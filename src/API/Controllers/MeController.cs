/*
 * Serves the signed-in user's own profile and lets the user switch the active workspace. Me loads
 * the user by UserId, maps it with AutoMapper, and then fills in organization, roles, photo and
 * settings from separate services before returning it. UpdateActiveWorkspace passes UserId and the
 * workspace id from the route to the user service and turns its bool into a 200 or a 400.
 */
using AutoMapper;
using Infrastructure.Services.Contract;
using Models;
using Models.Dto.Tenant;
using Models.VM;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("api/me")]
    [Authorize]
    public class MeController : BaseController
    {
        private readonly IMapper mapper;
        private readonly IRoleService roleService;
        private readonly IUserService userService;
        private readonly ISettingService settingService;
        private readonly IWorkspaceService workspaceService;

        public MeController(IMapper mapper, IRoleService roleService, IUserService userService, ISettingService settingService, IWorkspaceService workspaceService)
        {
            this.mapper = mapper;
            this.roleService = roleService;
            this.userService = userService;
            this.settingService = settingService;
            this.workspaceService = workspaceService;
        }

        [HttpGet]
        [Route("")]
        public async Task<IActionResult> Me()
        {

            var user = userService.GetUser(UserId);

            if (user is null)
            {
                // When no user is found, the response is a 400 with the message wrapped in an
                // object rather than sent as a bare string.
                return BadRequest(new ResponseModel(400, new {message = Shared.Constant.ResponseText.UserNotFound}));
            }
            var data = mapper.Map<Me>(user);
            data.Organization = mapper.Map<TenantDto>(user.Tenant);
            data.Roles = await roleService.GetUserRolesAndAccess(TenantId, user);
            if (string.IsNullOrEmpty(user.ProfileImageUrl)) {
                // The avatar name is FirstName + "+" + LastName when both are set, so "A" and "B"
                // give "A+B". Otherwise it is the Email text before its first @, or null when
                // Email is null.
                string? name = user.FirstName != null && user.LastName != null ? user.FirstName + "+" + user.LastName : user?.Email?.Split("@")[0];
                data.Photo = Shared.Helper.ImageHelper.Avatar(name);
            } else {
                data.Photo = user.ProfileImageUrl;
            }

            // Settings are looked up by the loaded user's Id, not by the tenant.
            data.Settings = await settingService.Get(user.Id);

            return Ok(new ResponseModel(200, data));
        }

        [HttpPatch("{workspaceId:long}")]
        public async Task<IActionResult> UpdateActiveWorkspace([FromRoute] long workspaceId)
        {
            var result = await userService.UpdateActiveWorkspace(UserId, workspaceId);

            return !result ? BadRequest(new ResponseModel(400, Shared.Constant.ResponseText.SomethingGoesWrong)) :
                Ok(new ResponseModel(200, "Active Workspace Id updated successfully"));
        }
    }
}
