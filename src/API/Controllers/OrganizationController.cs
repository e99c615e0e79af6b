using AutoMapper;
using Infrastructure;
using Infrastructure.Services;
using Infrastructure.Services.Contract;
using Shared.Constant;
using Models;
using Models.VM;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("api/organization")]
    [Authorize(Roles = RolesName.Admin)]
    public class OrganizationController : BaseController
    {
        private readonly ITenantService tenantService;

        public OrganizationController(ITenantService tenantService)
        {
            this.tenantService = tenantService;
        }

        [HttpPost("")]
        public async Task<object> Update(OrganizationVM vm)
        {
            try
            {
                var result = await tenantService.Update(TenantId, vm);
                return !result ? BadRequest(new ResponseModel(400, new { message = Shared.Constant.ResponseText.SomethingGoesWrong })) :
                    Ok(new ResponseModel(200, "Organization details has been updated successfully"));
            }
            catch (Exception error)
            {
                return BadRequest(new ResponseModel(400, new { message = error.Message }));
            }
        }
    }
}
