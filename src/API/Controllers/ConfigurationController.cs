/*
 * Exposes HTTP endpoints that list, add, update, delete and toggle configuration entries of a
 * given numeric type, each scoped by the TenantId inherited from BaseController. Every action
 * forwards to IConfigurationService. Add and Update run the service duplicate check before the
 * write. A failed result or any caught exception becomes a 400 ResponseModel, and success messages
 * name the entry kind by casting the type number to Enums.ConfigurationType.
 */
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.VM;
using Shared.Constant;

namespace API.Controllers
{
    [Route("api/configuration")]
    [Authorize]
    public class ConfigurationController : BaseController
    {
        private readonly IConfigurationService configurationService;

        public ConfigurationController(IConfigurationService configurationService)
        {
            this.configurationService = configurationService;
        }

        [HttpGet("all/{type:int}")]
        public async Task<IActionResult> GetAll([FromRoute] int type, [FromQuery] SearchPage page)
        {
            // Paging and search settings come from the query string. Timezone and DateTimeFormat
            // are passed on so the service can format dates. There is no try block here, so
            // exceptions leave this action unhandled by the controller.
            var response = await configurationService.GetAll(TenantId, type, page, Timezone, DateTimeFormat);
            return Ok(new ResponseModel(200, response));
        }

        [HttpPost("")]
        public async Task<IActionResult> Add([FromBody] ConfigurationVM vm)
        {
            // The duplicate check runs before the insert so a clash stops the add. Anything thrown
            // by either call lands in the catch below and becomes a 400 carrying the exception
            // message.
            try
            {
                //Check Duplicate 
                configurationService.CheckDuplicate(TenantId, vm.Config, vm.Type);
                //Add 
                var response = await configurationService.Add(TenantId, vm);
                // A result of zero or less counts as failure. The message casts vm.Type to the
                // enum, so type 99 with no matching member would read "99  successfully added".
                return (response <= 0) ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, $"{(Enums.ConfigurationType)vm.Type}  successfully added"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [HttpPut("{configId:long}")]
        public async Task<IActionResult> Update([FromRoute] long configId, [FromBody] ConfigurationVM vm)
        {
            // Unlike Add, configId is also given to the duplicate check. A false update result
            // gives the generic 400.
            try
            {
                //Check Duplicate 
                configurationService.CheckDuplicate(TenantId, vm.Config, vm.Type, configId);
                //Update 
                var response = await configurationService.Update(TenantId, configId, vm);
                return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, $"{(Enums.ConfigurationType)vm.Type}  successfully updated"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [HttpDelete("{configId:long}/{type:int}")]
        public async Task<IActionResult> Delete([FromRoute] long configId, [FromRoute] int type)
        {
            try
            {
                var response = await configurationService.Delete(TenantId, configId, type);
                return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, $"{(Enums.ConfigurationType)type}  successfully deleted"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [HttpDelete("bulk/{type:int}")]
        public async Task<IActionResult> DeleteBulk([FromBody] long[] configIds, [FromRoute] int type)
        {
            try
            {
                // The ids come from the body of a DELETE request, so clients must send a JSON
                // array of longs.
                var response = await configurationService.DeleteBulk(TenantId, configIds, type);
                return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, $"{(Enums.ConfigurationType)type}  successfully deleted"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        /// <summary>
        /// The route order is id, flag, type, as in POST api/configuration/5/true/2. Binding is by
        /// name, so the method's different parameter order does not matter.
        /// </summary>
        [HttpPost("{configId:long}/{isActive:bool}/{type:int}")]
        public async Task<IActionResult> MakeActive([FromRoute] long configId, [FromRoute] int type, [FromRoute] bool isActive)
        {
            try
            {
                var response = await configurationService.MarkActive(TenantId, configId, type, isActive);
                // This word fills the success text, giving "... successfully deactivate" when
                // isActive is false.
                var active = isActive ? "active" : "deactivate"; 
                return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, $"{(Enums.ConfigurationType)type} successfully {active}"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [Route("ddl/{type:int}")]
        [HttpGet]
        public async Task<IActionResult> GetDDL([FromRoute] int type)
        {
            try
            {
                // Any exception from the lookup is returned as a 400 with its message.
                var response = configurationService.GetAllDDL(TenantId, type);
                return Ok(new ResponseModel(200, response));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }
    }
}
