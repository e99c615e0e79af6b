/*
 * Exposes authorized HTTP endpoints under api/customField for defining custom fields, choosing
 * which ones a table displays, and reading or writing a contact's custom field values. Each action
 * passes route, query or body data to ICustomFieldService and wraps the result in a ResponseModel
 * whose code matches the HTTP status, except in the Delete action. Calls that are scoped to an
 * owner pass CurrentUserId_ParentId from BaseController, while the contact value actions pass only
 * the contact id from the route. Add and Update call CheckDuplicate before writing, so an
 * exception there stops the write and returns a 400 with the exception message.
 */
using Infrastructure.Services.Contract;
using Models;
using Models.Dto.CustomField;
using Models.VM;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("api/customField")]
    [Authorize]
    public class CustomFieldController : BaseController
    {
        private readonly ICustomFieldService customFieldService;
        public CustomFieldController(ICustomFieldService customFieldService)
        {
            this.customFieldService = customFieldService;
        }

        [HttpGet]
        [Route("display-fields/{targetType:int}")]
        public async Task<IActionResult> GetCustomerActiveFieldsForTable([FromRoute] int targetType)
        {
            // The route constraint makes targetType an int, so a non-numeric segment does not
            // match this action.
            var result =  await customFieldService.GetCustomFieldForTableDisplayField(CurrentUserId_ParentId,targetType);
            return Ok(new ResponseModel(200, result));
        }

        [HttpPost]
        [Route("display-fields/{targetType:int}")]
        public async Task<IActionResult> AddCustomerActiveFieldsForTable([FromRoute] int targetType,[FromBody] CustomFieldTableDisplayFieldsDto[] dto)
        {
            // The service reports success as a bool, and false becomes a 400 with a fixed message
            // that carries no detail from the service.
            var result =  await customFieldService.AddDisplayFieldsCustomFields(CurrentUserId_ParentId,targetType,dto);
            return  !result ? BadRequest(new ResponseModel(400, "Sorry,error occur during updating display fields, Please try again later")) : 
                Ok(new ResponseModel(200,"Update display fields successfully"));
        }
        
        [HttpGet]
        [Route("contact/{id:long}")]
        public async Task<IActionResult> GetContactCustomFields([FromRoute] long id)
        {
            var result = await customFieldService.GetAllContactFieldWithValues(id);
            return Ok(new ResponseModel(200, result));
        }

        [HttpPost]
        [Route("contact/{id:long}")]
        public async Task<IActionResult> AddContactCustomFields(ContactCustomFieldVM vm, [FromRoute] long id)
        {
            var result = false;
            if (vm.CustomFieldsInputs?.Any() == true)
            {
                result = await customFieldService.AddCustomFieldInputsForContact(vm.CustomFieldsInputs, id);
            }
            // The outcome depends on the inputs. If they are null, Any() yields null, and null !=
            // false is true, so the result is 400. If they are empty, Any() is false, so the
            // result is 200 and the service is never called. If there is at least one input, the
            // status follows the service result.
            return !result && vm.CustomFieldsInputs?.Any() != false ?  BadRequest(new ResponseModel(400, "Sorry, the adding of the custom field values failed. Please try again.")) :  Ok(new ResponseModel(200, "Custom field Values has been successfully added."));
        }

        [HttpPut]
        [Route("contact/{id:long}")]
        public async Task<IActionResult> UpdateContactCustomFields(ContactCustomFieldVM vm, [FromRoute] long id)
        {
            var result = false;
            if (vm.CustomFieldsInputs?.Any() == true)
            {
                result = await customFieldService.UpdateCustomFieldInputsForContact(vm.CustomFieldsInputs, id);
            }
            // This uses the same decision as the add action: a null input list gives 400, and an
            // empty one gives 200 without calling the service.
            return !result && vm.CustomFieldsInputs?.Any() != false ?  BadRequest(new ResponseModel(400, "Sorry, the updating of the custom field values failed. Please try again.")) :  Ok(new ResponseModel(200, "Custom field Values has been successfully updated."));
        }

        [HttpGet]
        [Route("active/list/{targetType:int}")]
        public async Task<IActionResult> GetAllActiveForAdding([FromRoute] int targetType)
        {
            var result =  await customFieldService.GetAll(CurrentUserId_ParentId,targetType);
            return Ok(new ResponseModel(200, result));
        }


        [HttpPost]
        [Route("new")]
        public async Task<IActionResult> Add(CustomFieldVM vm)
        {
            try
            {
                // The return value of CheckDuplicate is not used, so it can only block the add by
                // throwing, and the catch below turns that into a 400.
                customFieldService.CheckDuplicate(vm.Name, vm.TargetType, CurrentUserId_ParentId);
                var result = await customFieldService.Add(vm, CurrentUserId_ParentId);
                return  !result ? BadRequest(new ResponseModel(400, "Sorry, the addition of the custom field failed. Please try again.")) : 
                    Ok(new ResponseModel(200, "Custom field has been successfully added."));
            }
            catch (Exception e)
            {
                return BadRequest(new ResponseModel(400, e.Message));
            }
        }

        [HttpPut]
        [Route("update/{id:long}")]
        public async Task<IActionResult> Update([FromRoute] long id,CustomFieldUpdateVM vm)
        {
            try
            {
                customFieldService.CheckDuplicate(vm.Name, vm.TargetType, CurrentUserId_ParentId, id);
                // Only Name and IsRequired are passed to the service; TargetType from the body is
                // used only for the duplicate check above.
                var result = await customFieldService.Update(vm.Name, vm.IsRequired,id, CurrentUserId_ParentId);
                return  !result ? BadRequest(new ResponseModel(400, "Sorry, the updating of the custom field failed. Please try again.")) : 
                    Ok(new ResponseModel(200, "Custom field has been successfully updated."));
            }
            catch (Exception e)
            {
                return BadRequest(new ResponseModel(400, e.Message));
            }
        }

        /// <summary>
        /// forcefully is read from the query string and is false when the parameter is absent.
        /// </summary>
        [HttpDelete]
        [Route("{id:long}")]
        public async Task<IActionResult> Delete([FromRoute] long id, [FromQuery] bool forcefully = false)
        {
            bool result = false;
            try
            {
                result = await customFieldService.Delete(id, CurrentUserId_ParentId,forcefully);
                
            }
            catch(Exception e)
            {
                // Any exception from the service returns HTTP 200 with 409 inside the
                // ResponseModel, so a client has to read the code in the body rather than the
                // status.
                return  Ok(new ResponseModel(409, e.Message));
            }
            return  !result ? BadRequest(new ResponseModel(400, "Sorry, the delete of the custom field failed. Please try again.")) : 
                Ok(new ResponseModel(200, "Custom field has been successfully deleted."));
        }
        
        [HttpGet]
        [Route("all/{targetType:int}")]
        public async Task<IActionResult> GetAll([FromRoute] int targetType)
        {
            var result =  await customFieldService.GetAllForListing(CurrentUserId_ParentId,targetType);
            return Ok(new ResponseModel(200, result));
        }
        
        [HttpPatch]
        [Route("make_active")]
        public async Task<IActionResult> MakeActive(CustomFieldActiveVM vm)
        {
            // The whole view model goes to the service, and a failure reuses the update wording in
            // its message.
            var result = await customFieldService.MakeActive(vm, CurrentUserId_ParentId);
            
            return !result ? BadRequest(new ResponseModel(400, "Sorry, the updating of the custom field failed. Please try again.")) :
                Ok(new ResponseModel(200, "Custom field has been successfully updated."));
        }
        
    }
}
