using Infrastructure.Services.Contract;
using Shared.Constant;
using Models;
using Models.VM;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("api/roles")]
    [Authorize]
    public class RolesController : BaseController
    {
        private readonly IRoleService roleService;
        public RolesController(IRoleService roleService) => this.roleService = roleService;

        [HttpGet]
        [Route("access")]
        public IActionResult GetRoleAccesses() => Ok(new ResponseModel(200, RoleAccesses.Permissions));


        [HttpGet]
        [Route("ddl")]
        public async Task<IActionResult> GetAllRoleList() {
            var data = await roleService.GetAll(TenantId);
            return Ok(new ResponseModel(200, data));
        }

        [HttpGet]
        [Route("")]
        public async Task<IActionResult> GetAll(string searchTerm, int filterBy = 1, int currentPage = 1, int pageSize = 10)
        {
            var res = await roleService.GetAll(TenantId, new SearchPage
            {
                FilterBy = filterBy,
                CurrentPage = currentPage,
                SearchTerm = searchTerm,
                PageSize = pageSize
            }, Timezone, DateTimeFormat);
            return Ok(new ResponseModel(200, res));
        }


        [HttpPost]
        [Route("")]
        public async Task<IActionResult> AddRole([FromBody] RoleVM role)
        {
            if (string.IsNullOrEmpty(role.Name) || string.IsNullOrWhiteSpace(role.Name)) return BadRequest(new ResponseModel(400, new { message = ResponseText.InvalidInputData }));
            if (role.RoleAccess?.All(x => x.IsView == false) == true) return BadRequest(new ResponseModel(400, new { message = ResponseText.PleaseSelectAccessForRoles }));

            var isExist = roleService.IsExist(role.Name, TenantId);

            if (isExist) return BadRequest(new ResponseModel(400, new { message = ResponseText.RoleAlreadyExist }));

            var isSuccessfullyAdded = await roleService.AddRole(role, TenantId, UserId);

            return !isSuccessfullyAdded ? BadRequest(new ResponseModel(400, new { message = ResponseText.AddingDataHasBeenFailed })) :
                Ok(new ResponseModel(200, $"Role {role.Name} successfully added"));
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IActionResult> UpdateRole([FromBody] RoleVM role, [FromRoute] string id)
        {
            if (string.IsNullOrEmpty(role.Name) || string.IsNullOrWhiteSpace(role.Name)) return BadRequest(new ResponseModel(400, new { message = ResponseText.InvalidInputData }));
            if (role.RoleAccess?.All(x => x.IsView == false) == true) return BadRequest(new ResponseModel(400, new { message = ResponseText.PleaseSelectAccessForRoles }));
            var isSuccessfullyUpdated = await roleService.UpdateRole(id, role, TenantId);

            return !isSuccessfullyUpdated ? BadRequest(new ResponseModel(400, new { message = ResponseText.UpdatingDataHasBeenFailed })) :
                Ok(new ResponseModel(200, $"Role {role.Name} successfully updated"));
        }

        [HttpDelete]
        [Route("")]
        public async Task<IActionResult> DeleteRole([FromBody] string[] id)
        {
            if (!id.Any()) return BadRequest(new ResponseModel(400, new { message = ResponseText.InvalidInputData }));
            var isSuccessfullyDeleted = await roleService.DeleteRole(id, TenantId);
            return !isSuccessfullyDeleted ? BadRequest(new ResponseModel(400, new { message = ResponseText.DeletingDataHasBeenFailed })) :
                Ok(new ResponseModel(200, "Role successfully deleted"));
        }

    }
}
