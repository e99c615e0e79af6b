/*
 * Exposes workspace-scoped HTTP endpoints for contact groups and contacts: paging, lookups, add,
 * update, delete, active toggling, group membership changes, bulk import and a sample spreadsheet
 * download. Each action passes the TenantId inherited from BaseController, plus route, query or
 * body data, to IContactService and wraps the result in a ResponseModel. Adds and updates call the
 * service duplicate check first, so its outcome comes before any write. Unlike the configuration
 * endpoints there is no try/catch, so exceptions leave the actions unhandled here. A false bool
 * result maps to the generic 400.
 */
using AutoMapper;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
using Models;
using Models.VM;
using Shared.Constant;

namespace API.Controllers
{
    /// <summary>
    /// Authorize covers every action except DownloadSample, which opts out with AllowAnonymous.
    /// </summary>
    [Route("api/contact")]
    [Authorize]
    public class ContactController : BaseController
    {
        private readonly IMapper mapper;
        private readonly IContactService _contactService;
        #region Constructor 

        private readonly IFileProvider _fileProvider;
        /// <summary>
        /// Dependencies are supplied by the DI container and only stored here.
        /// </summary>
        public ContactController(IMapper mapper, IContactService contactService, IFileProvider fileProvider)
        {
            this.mapper = mapper;
            _contactService = contactService;
            _fileProvider = fileProvider;
        }

        #endregion

        #region Contact Group

        /// <summary>
        /// Get all contact group with pagination
        /// </summary>
        [HttpGet("group/all/{workspaceId:long}")]
        public async Task<IActionResult> GetAllGroups([FromRoute] long workspaceId, [FromQuery] SearchPage page)
        {
            // Group paging is limited to one workspace. Timezone and DateTimeFormat are handed on
            // so dates come back formatted for the caller.
            var response = await _contactService.GetAllGroup(TenantId, workspaceId, page, Timezone, DateTimeFormat);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// get group by id  
        /// </summary>
        [HttpGet("group/{id:long}")]
        public async Task<IActionResult> GetGroupById(long id)
        {
            var response = await _contactService.GetGroupById(TenantId, id);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Add contact group 
        /// </summary>
        [HttpPost("group")]
        public async Task<IActionResult> AddGroup([FromBody] ContactGroupVM vm)
        {
            //Add Contact group name must be unique.   
            _contactService.CheckDuplicateGroupName(TenantId, vm.WorkspaceId, vm.Name);
            // The duplicate name check above receives vm.WorkspaceId with the name and runs before
            // this add. The add result is returned with 200, with no failure branch.
            var response = await _contactService.AddGroup(TenantId, vm);
            return Ok(new ResponseModel(200, response));
        }
        /// <summary>
        /// Update contact group 
        /// </summary>
        [HttpPut("group/{id:long}")]
        public async Task<IActionResult> UpdateGroup(long id, [FromBody] ContactGroupVM vm)
        {
            //Contact group name must be unique.   
            _contactService.CheckDuplicateGroupName(TenantId, vm.WorkspaceId, vm.Name, id);
            // The group id is also passed to the duplicate check, which separates this path from
            // the add. A false update gives the generic 400, and true is returned as the data.
            var response = await _contactService.UpdateContactGroup(TenantId, id, vm);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Remove contact group 
        /// </summary>
        [HttpDelete("group/{workspaceId:long}")]
        public async Task<IActionResult> DeleteGroup([FromRoute] long workspaceId, [FromBody] List<long> ids)
        {
            // An empty id list is rejected before the service is called, so DeleteGroup never runs
            // with nothing to delete.
            if (ids.Any() is false)
            {
                return BadRequest(new ResponseModel(400, "Please choose which group you'd like to remove"));
            }
            // Deletion is scoped by the workspace in the route, with the group ids read from the
            // DELETE body.
            var response = await _contactService.DeleteGroup(TenantId, workspaceId, ids);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Get contact group lookup 
        /// </summary>
        [HttpGet]
        [Route("group/ddl/{workspaceId:long}")]
        public async Task<IActionResult> GetAllGroupDDL([FromRoute] long workspaceId, [FromQuery] bool groupWithMembers = false)
        {
            // groupWithMembers is false when the query string omits it and is passed straight to
            // the service.
            var response = await _contactService.GetAllGroupDDL(TenantId, workspaceId, groupWithMembers);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Add contacts in group 
        /// </summary>
        [HttpPost("add/group")]
        public async Task<IActionResult> AddContactsInGroup([FromBody] GroupContactDetailVM vm)
        {
            // The result always comes back with 200, since there is no failure branch here.
            var response = await _contactService.AddContactsInGroup(TenantId, vm);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Remove contact from group 
        /// </summary>
        [HttpDelete("remove/group")]
        public async Task<IActionResult> DeleteContactFromGroup([FromBody] GroupContactDetailVM vm)
        {
            // Removal uses the same view model type as the add, sent as a DELETE body.
            var response = await _contactService.DeleteContactFromGroup(TenantId, vm);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Make group active inactive 
        /// </summary>
        [HttpPut("{groupId:long}/{workspaceId:long}/active/{isActive:bool}")]
        public async Task<IActionResult> MarkContactActive([FromRoute] long workspaceId, [FromRoute] long groupId, [FromRoute] bool isActive)
        {
            // This is the group toggle, an overload of the contact MarkContactActive below. The
            // two differ by route: PUT api/contact/7/3/active/true targets group 7 in workspace 3.
            var response = await _contactService.GroupMarkActive(TenantId, workspaceId, groupId, isActive);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        #endregion

        #region Contact 

        /// <summary>
        /// Get all contacts with pagination 
        /// </summary>
        [HttpGet("all/{workspaceId:long}")]
        public async Task<IActionResult> GetAllContacts([FromQuery] SearchPage searchPage, [FromRoute] long workspaceId)
        {
            var response = await _contactService.GetAllContact(TenantId, workspaceId, searchPage, Timezone, DateTimeFormat);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Get all contact with custom field 
        /// </summary>
        [HttpGet("table/all/{workspaceId:long}")]
        public async Task<IActionResult> GetAllContactWithCustomField([FromQuery] SearchPage searchPage, [FromRoute] long workspaceId)
        {
            // Unlike the plain list, this call also passes CurrentUserId_ParentId from
            // BaseController to the service.
            var response = await _contactService.GetAllContactWithCustomField(TenantId, CurrentUserId_ParentId, workspaceId, searchPage, Timezone, DateTimeFormat);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Get Contact By id 
        /// </summary>
        [HttpGet("{id:long}/{workspaceId:long}")]
        public async Task<IActionResult> GetContactById([FromRoute] long id, [FromRoute] long workspaceId)
        {
            // Both ids come from the route, as in GET api/contact/15/3. Whatever the service
            // returns is sent with 200.
            var response = await _contactService.GetContactById(TenantId, id, workspaceId, Timezone, DateTimeFormat);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Add new contact 
        /// </summary>
        [HttpPost("")]
        public async Task<IActionResult> AddContact([FromBody] ContactVM vm)
        {
            //Contact email and phone number must be unique.   
            _contactService.CheckDuplicateContact(TenantId, vm.WorkspaceId, vm.Email, vm.PhoneNumber);
            // The duplicate check receives the workspace, email and phone number before the add.
            // The add result is returned with 200 without a failure branch.
            var response = await _contactService.AddContact(TenantId, vm);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Update contact 
        /// </summary>
        [HttpPut("{id:long}")]
        public async Task<IActionResult> UpdateContact([FromRoute] long id, [FromBody] ContactVM vm)
        {
            //Contact email and phone number must be unique.   
            _contactService.CheckDuplicateContact(TenantId, vm.WorkspaceId, vm.Email, vm.PhoneNumber, id);
            // This is the same check as the add but with the contact id included, followed by the
            // update.
            var response = await _contactService.UpdateContact(TenantId, id, vm);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Remove contacts 
        /// </summary>
        [HttpDelete("{workspaceId:long}")]
        public async Task<IActionResult> DeleteContact([FromRoute] long workspaceId, [FromBody] List<long> ids)
        {
            // Unlike DeleteGroup, an empty id list is not rejected here and goes straight to the
            // service.
            var response = await _contactService.DeleteContact(TenantId, workspaceId, ids);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Make active inactive contact 
        /// </summary>
        [HttpPut("{id:long}/active/{isActive:bool}")]
        public async Task<IActionResult> MarkContactActive([FromRoute] long id, [FromRoute] bool isActive)
        {
            // The contact toggle takes only tenant, id and flag, with no workspace. PUT
            // api/contact/15/active/false sends isActive false for contact 15.
            var response = await _contactService.MarkActive(TenantId, id, isActive);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Get all contact ddl 
        /// </summary>
        [HttpGet("ddl/{workspaceId:long}")]
        public async Task<IActionResult> GetAllContactLookup([FromRoute] long workspaceId)
        {
            var response = await _contactService.GetAllContactLookup(TenantId, workspaceId);
            return Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Import contacts
        /// </summary>
        [HttpPost("import")]
        public async Task<IActionResult> ImportContacts(ContactImportDetailsVM vm)
        {
            // An import with no contacts gets a 400 before the service runs.
            if (vm.Contacts.Any() is false)
            {
                return BadRequest(new ResponseModel(400, "Please select at least one contact"));
            }
            // The import passes UserId, not the CurrentUserId_ParentId used by the table listing.
            var response = await _contactService.Import(TenantId, UserId, vm);
            return !response ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, response));
        }

        /// <summary>
        /// Downloading sample file 
        /// </summary>
        [HttpGet("download/sample")]
        [AllowAnonymous]
        public IActionResult DownloadSample()
        {
            var fileName = "contact-sample.xlsx";
            // The sample is read from a wwwroot folder under the process's current working
            // directory, so the file must exist there at run time.
            var wwwrootPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot");
            var filePath = Path.Combine(wwwrootPath, fileName);
            if(System.IO.File.Exists(filePath) is false)
            {
                // A missing file returns 404 with a JSON message instead of letting ReadAllBytes
                // throw.
                return NotFound(new { message = "File not found." });
            }
            // The whole file is read into memory and sent with the xlsx MIME type. fileName sets
            // the suggested download name.
            var fileContents = System.IO.File.ReadAllBytes(filePath);
            return File(fileContents, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
        }

        #endregion
    }
}
