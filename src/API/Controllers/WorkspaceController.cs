using AutoMapper;
using Hangfire;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Models;
using Models.Db.Users;
using Models.Dto;
using Models.Dto.Users;
using Models.VM;
using Shared.Constant;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace API.Controllers
{
    [Route("api/workspace")]
    [Authorize()]
    public class WorkspaceController : BaseController
    {
        private readonly IWorkspaceService workspaceService;
        private readonly IBackgroundJobClient backgroundJobClient;
        private readonly IMapper mapper;
        private readonly UserManager<ApplicationUser> userManager;
        private readonly AppSettingsDto options;
        private readonly IEmailService emailService;
        private readonly IHostEnvironment hostEnvironment;

        public WorkspaceController(IWorkspaceService workspaceService, IBackgroundJobClient backgroundJobClient, IMapper mapper, UserManager<ApplicationUser> userManager, IOptions<AppSettingsDto> options, IEmailService emailService, IHostEnvironment hostEnvironment)
        {
            this.workspaceService = workspaceService;
            this.backgroundJobClient = backgroundJobClient;
            this.mapper = mapper;
            this.userManager = userManager;
            this.options = options.Value;
            this.emailService = emailService;
            this.hostEnvironment = hostEnvironment;
        }

        [HttpGet("ddl")]
        public async Task<object> GetAllWorkspace()
        {
            var results = await workspaceService.GetAll(TenantId, UserId, IsAdmin);
            return Ok(new ResponseModel(results));
        }

        [HttpGet("all")]
        public async Task<object> GetAll([FromQuery] SearchPage page)
        {
            var results = await workspaceService.GetAll(TenantId, page);
            return Ok(new ResponseModel(200, results));

        }

        [HttpPost("")]
        public async Task<object> Add([FromBody] WorkspaceVM vm)
        {
            workspaceService.CheckByEmail(vm.Email, TenantId);

            var (id, code) = await workspaceService.Add(TenantId, UserId, vm);
            if (id > 0)
            {
                _ = backgroundJobClient.Enqueue(() => SendEmailConfirmation(vm.Name, vm.Email, code));
            }
            return id <= 0 ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, "Workspace added successfully. Please verify your email to activate it. A confirmation email has been sent.", new { Id = id }));
        }

        [HttpPut("{workspaceId:long}")]
        public async Task<object> Update([FromRoute] long workspaceId, [FromBody] WorkspaceVM vm)
        {
            try
            {
                workspaceService.CheckByEmail(vm.Email, TenantId, workspaceId);
                var (res, code) = await workspaceService.Update(TenantId, workspaceId, vm);
                string msg = "Workspace successfully updated";
                if (code != null)
                {
                    await SendEmailConfirmation(vm.Name, vm.Email, code);
                    msg += ". Please verify your email to activate it. A confirmation email has been sent.";
                }
                return !res ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, msg));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }
        [HttpDelete("{workspaceId:long}")]
        public async Task<object> Delete([FromRoute] long workspaceId)
        {
            try
            {
                var res = await workspaceService.Delete(TenantId, workspaceId);
                await workspaceService.SetUserActiveWorkspace(TenantId, UserId);
                return !res ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, "Workspace successfully deleted"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [HttpPost("{workspaceId:long}/{isActive:bool}")]
        public async Task<object> MakeActive([FromRoute] long workspaceId, [FromRoute] bool isActive)
        {
            try
            {
                var res = await workspaceService.MarkActive(TenantId, workspaceId, isActive);
                await workspaceService.SetUserActiveWorkspace(TenantId, UserId);
                string message = isActive ? "active" : "deactivate";
                return !res ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, $"Workspace successfully {message}"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [HttpPost("{workspaceId:long}/add/members")]
        public async Task<object> AddMembers([FromRoute] long workspaceId, WorkspaceMemberVM vm)
        {
            try
            {
                if (vm.MembersId.Length == 0)
                {
                    return BadRequest(new ResponseModel(400, "Select at least one member to add to the workspace."));
                }
                var (res, workspace, workspaceUsers) = await workspaceService.AddMembers(vm.MembersId, workspaceId, TenantId);
                foreach (var memberId in workspaceUsers)
                {
                    var user = await userManager.FindByIdAsync(memberId);
                    if (user != null)
                    {
                        _ = backgroundJobClient.Enqueue(() => SendWorkspaceAddMemberEmail(workspace.Name, user));
                    }
                }
                return !res ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, "Members successfully added to the workspace"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }
        [HttpDelete("{workspaceId:long}/remove/{memberId}")]
        public async Task<object> RemoveMembers([FromRoute] long workspaceId, [FromRoute] string memberId)
        {
            try
            {
                if (string.IsNullOrEmpty(memberId))
                {
                    return BadRequest(new ResponseModel(400, "Select at least one member to remove to the workspace."));
                }
                var (res, workspace, workspaceUserId) = await workspaceService.RemoveMembers(memberId, workspaceId, TenantId);
                if (res)
                {
                    var user = await userManager.FindByIdAsync(workspaceUserId);
                    if (user != null)
                    {
                        var userDto = mapper.Map<UserDto>(user);
                        _ = backgroundJobClient.Enqueue(() => SendWorkspaceRemoveMemberEmail(workspace.Name, userDto));
                    }
                }
                return !res ? BadRequest(new ResponseModel(400, ResponseText.SomethingGoesWrong)) : Ok(new ResponseModel(200, "Members successfully remove to the workspace"));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, ex.Message));
            }
        }

        [HttpPatch]
        [Route("verify-email/{workspaceId:long}")]
        public async Task<IActionResult> EmailConfirmation([FromRoute] long workspaceId, [FromBody] WorkspaceVerifyVM vm)
        {
            try
            {
                var code = vm.Code;
                if (code == null || string.IsNullOrEmpty(code) || string.IsNullOrWhiteSpace(code))
                {
                    return BadRequest(new ResponseModel(400, new { Message = ResponseText.CodeInValid }));
                }
                var result = await workspaceService.EmailConfirmed(TenantId, workspaceId, code, vm.Name);
                if (result)
                {
                    await workspaceService.SetUserActiveWorkspace(TenantId, UserId);
                    return Ok(new ResponseModel(200, "Email verified successfully"));
                }
                return BadRequest(new ResponseModel(400, new { Message = ResponseText.SomethingGoesWrong }));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, new { Message = ex.Message }));
            }
        }

        [HttpPatch]
        [Route("resend-email-verification/{workspaceId:long}")]
        public async Task<IActionResult> ResendEmailConfirmation([FromRoute] long workspaceId)
        {
            try
            {
                var model = await workspaceService.ResendEmailVerification(TenantId, workspaceId);
                if (model?.VerificationCode != null)
                    await SendEmailConfirmation(model.Name, model.Email, model.VerificationCode);
                return model != null ? Ok(new ResponseModel(200, "Please verify your email to activate it. A confirmation email has been resent.")) : BadRequest(new ResponseModel(400, new { Message = ResponseText.UserNotFound }));
            }
            catch (Exception ex)
            {
                return BadRequest(new ResponseModel(400, new { Message = ex.Message }));
            }
        }
        [NonAction]
        public async Task SendEmailConfirmation(string workspaceName, string workspaceEmail, string code)
        {
            var replacements = new Dictionary<string, string>
            {
                { "apiUrl", options.AppBaseUrl + "/EmailTemplates" },
                { "workspaceName", workspaceName ?? string.Empty },
                { "code", code ?? "" }
            };
            await emailService.SendEmailWithTemplate(new EmailTemplateDataDto
            ("Workspace Email Confirmation", workspaceEmail ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "verifyWorkspace.html",
                replacements));
        }
        [NonAction]
        public async Task SendWorkspaceAddMemberEmail(string workspaceName, ApplicationUser user)
        {
            var replacements = new Dictionary<string, string>
            {
                { "apiUrl", options.AppBaseUrl + "/EmailTemplates" },
                { "workspaceName", workspaceName ?? string.Empty },
                { "memberName", (user.FirstName ?? string.Empty) + " " + (user.LastName ?? string.Empty) },
            };
            await emailService.SendEmailWithTemplate(new EmailTemplateDataDto
            ("Welcome to the Workspace", user.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "addMemberWorkspace.html",
                replacements));
        }
        [NonAction]
        public async Task SendWorkspaceRemoveMemberEmail(string workspaceName, UserDto user)
        {
            var replacements = new Dictionary<string, string>
            {
                { "apiUrl", options.AppBaseUrl + "/EmailTemplates" },
                { "workspaceName", workspaceName ?? string.Empty },
                { "memberName", (user.FirstName ?? string.Empty) + " " + (user.LastName ?? string.Empty) },
            };
            await emailService.SendEmailWithTemplate(new EmailTemplateDataDto
            ("Removal from Workspace", user.Email ?? string.Empty,
                Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "removeMemberWorkspace.html",
                replacements));
        }
    }
}
