using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Models.VM;
using API;
using System.Threading.Tasks;
using System;
using Models.Dto;
using Models;
using Infrastructure.Services.Contract;
using Infrastructure.Services.Implementation;
using Shared.Constant;
using Microsoft.AspNetCore.Authorization;


namespace API.Controllers;

[Route("api/Workflow")]
[Authorize]
public class WorkFlowController : BaseController
{
    private readonly IMapper mapper;
    private readonly IWorkFlowService _WorkFlowService;

    public WorkFlowController(IMapper mapper, IWorkFlowService WorkFlowService)
    {
        this.mapper = mapper;
        _WorkFlowService = WorkFlowService;
    }

    //WorkFlow
    [HttpGet("ddl/{workspaceId:long}")]
    public async Task<IActionResult> GetDDL([FromRoute] long workspaceId)
    {
        var ddl = await _WorkFlowService.GetDDL(TenantId, workspaceId);
        return Ok(new ResponseModel(StatusCodes.Status200OK, ddl));
    }

    [HttpGet("all/{workspaceId:long}")]
    public async Task<IActionResult> GetAllWorkFlows([FromRoute] long workspaceId, [FromQuery] SearchPage page)
    {
        var result = await _WorkFlowService.GetAllWorkFlow(TenantId, workspaceId, page, Timezone, DateTimeFormat);
        return Ok(new ResponseModel(StatusCodes.Status200OK, result));
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetWorkFlowById(int id)
    {
        var result = await _WorkFlowService.GetWorkflowById(TenantId, id);
        if (result == null)
        {
            return NotFound();
        }

        return Ok(result);
    }

    [HttpPost("")]
    public async Task<IActionResult> AddWorkFlow([FromBody] WorkflowVM vm)
    {
        _WorkFlowService.CheckDuplicate(TenantId, vm.WorkspaceId, vm.Name);
        var result = await _WorkFlowService.AddWorkflow(TenantId, UserId, vm);
        return result <= 0
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "WorkFlow has been added successfully"));
    }

    [HttpPut("{id:long}")]
    public async Task<IActionResult> UpdateWorkFlow(long id, [FromBody] WorkflowVM vm)
    {
        _WorkFlowService.CheckDuplicate(TenantId, vm.WorkspaceId, vm.Name, id);
        var result = await _WorkFlowService.UpdateWorkFlow(TenantId, UserId, id, vm);
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "WorkFlow has been updated successfully"));
    }

    [HttpDelete("{workspaceId:long}")]
    public async Task<IActionResult> DeleteWorkFlow([FromRoute] long workspaceId, [FromBody] long[] id)
    {
        var result = await _WorkFlowService.DeleteWorkFlow(TenantId, workspaceId, id);
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "WorkFlow has been deleted successfully"));
    }

    [HttpPut("{id:long}/active/{isActive:bool}")]
    public async Task<IActionResult> MarkWorkFlowActive([FromRoute] long id, [FromRoute] bool isActive)
    {
        var result = await _WorkFlowService.MarkActive(TenantId, id, isActive);
        if (!result)
        {
            return NotFound();
        }

        return Ok(result);
    }
}
