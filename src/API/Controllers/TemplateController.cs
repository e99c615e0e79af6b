using AutoMapper;
using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.VM;
using Shared.Constant;

namespace API.Controllers;

[Route("api/Template")]
[Authorize]
public class TemplateController : BaseController
{
    private readonly IMapper mapper;
    private readonly ITemplateService _TemplateService;

    public TemplateController(IMapper mapper,
        ITemplateService TemplateService)
    {
        this.mapper = mapper;
        _TemplateService = TemplateService;
    }


    //Template Category
    [HttpGet("category/all/{workspaceId:long}")]
    public async Task<IActionResult> GetAllTemplateCategories([FromQuery] SearchPage search,
        [FromRoute] long workspaceId)
    {
        var categories = await _TemplateService.GetAllTemplateCategory(TenantId, workspaceId, search, Timezone,
            DateTimeFormat);
        return Ok(new ResponseModel(StatusCodes.Status200OK, categories));
    }

    [HttpGet("category/ddl/{workspaceId:long}")]
    public async Task<IActionResult> GetAllTemplateCategoriesDDL([FromRoute] long workspaceId)
    {
        var ddl = await _TemplateService.GetAllTemplateCategoryDDL(TenantId, workspaceId);
        return Ok(new ResponseModel(StatusCodes.Status200OK, ddl));
    }

    [HttpGet("category/{id:int}")]
    public async Task<IActionResult> GetTemplateCategoryById(int id)
    {
        var category = await _TemplateService.GetTemplateCategoryById(TenantId, id);
        return Ok(new ResponseModel(StatusCodes.Status200OK, category));
    }

    [HttpPost("category")]
    public async Task<IActionResult> AddTemplateCategory([FromBody] TemplateCategoryVM vm)
    {
        _TemplateService.CheckDuplicateCategory(TenantId, vm.WorkspaceId, vm.Name);
        var result = await _TemplateService.AddTemplateCategory(TenantId, vm);
        return result <= 0
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "Template Category has been added successfully"));
    }

    [HttpPut("category/{id:int}")]
    public async Task<IActionResult> UpdateTemplateCategory([FromRoute] int id, [FromBody] TemplateCategoryVM vm)
    {
        _TemplateService.CheckDuplicateCategory(TenantId, vm.WorkspaceId, vm.Name, id);
        var result = await _TemplateService.UpdateTemplateCategory(TenantId, id, vm);
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "Template Category has been updated successfully"));
    }

    [HttpDelete("category/{workspaceId:long}")]
    public async Task<IActionResult> DeleteTemplateCategory([FromBody] int[] id, [FromRoute] long workspaceId)
    {
        var result = await _TemplateService.DeleteTemplateCategory(TenantId, workspaceId, id);
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "Template Category has been delete successfully"));
    }

    [HttpPatch("category/{id:int}/{workspaceId:long}/{active:bool}")]
    public async Task<IActionResult> MakeActiveCategory([FromRoute] int id, [FromRoute] long workspaceId,
        [FromRoute] bool active)
    {
        var result = await _TemplateService.MakeActiveCategory(TenantId, workspaceId, id, active);
        var isActive = active ? "active" : "deactivate";
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                $"Template Category has been {isActive} successfully"));
    }


    //TEMPLATE
    [HttpGet("ddl/{workspaceId:long}/{templateType:int}")]
    public IActionResult GetAllTemplatesDDL([FromRoute] long workspaceId,
        [FromRoute] int templateType,
        [FromQuery] long categoryId = 0)
    {
        var ddl = _TemplateService.GetAllTemplateDDL(TenantId, workspaceId, templateType, categoryId);
        return Ok(new ResponseModel(StatusCodes.Status200OK, ddl));
    }

    [HttpGet("replyTypes/{workspaceId:long}/{templateType:int}")]
    public async Task<IActionResult> GetAllTemplatesWithReplyTypes([FromRoute] long workspaceId,
        [FromRoute] int templateType,
        [FromQuery] long categoryId = 0)
    {
        var ddl =
            await _TemplateService.GetAllTemplateWithReplyTypes(TenantId, workspaceId, templateType, categoryId);
        return Ok(new ResponseModel(StatusCodes.Status200OK, ddl));
    }

    [HttpGet("all/{workspaceId:long}/{templateType:int}")]
    public async Task<IActionResult> GetAllTemplates([FromRoute] long workspaceId,
        [FromRoute] int templateType,
        [FromQuery] SearchPage search)
    {
        var ddl = await _TemplateService.GetAllTemplate(TenantId, workspaceId, templateType, search, Timezone,
            DateTimeFormat);
        return Ok(new ResponseModel(StatusCodes.Status200OK, ddl));
    }

    [HttpGet("{id:long}/{workspaceId:long}/{templateType:int}")]
    public IActionResult GetTemplateById([FromRoute] long id,
        [FromRoute] long workspaceId,
        [FromRoute] int templateType)
    {
        var template = _TemplateService.GetTemplateById(id, TenantId, workspaceId, templateType);
        return Ok(new ResponseModel(StatusCodes.Status200OK, template));
    }

    [HttpPost("")]
    public async Task<IActionResult> AddTemplate([FromBody] TemplateVM vm)
    {
        var result = await _TemplateService.AddTemplate(TenantId, vm);
        return result <= 0
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "Template has been added successfully"));
    }

    [HttpPut("{id:long}")]
    public async Task<IActionResult> UpdateTemplate([FromRoute] long id, [FromBody] TemplateVM vm)
    {
        var result = await _TemplateService.UpdateTemplate(TenantId, id, vm);
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "Template has been updated successfully"));
    }

    [HttpDelete("{workspaceId:long}")]
    public async Task<IActionResult> DeleteTemplate([FromBody] long[] id, [FromRoute] long workspaceId)
    {
        var result = await _TemplateService.DeleteTemplate(TenantId, workspaceId, id);
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                "Template has been deleted successfully"));
    }

    [HttpPatch("{id:long}/active/{active:bool}")]
    public async Task<IActionResult> MarkTemplateActive([FromRoute] long id, [FromRoute] bool active)
    {
        var result = await _TemplateService.MarkTemplateActive(TenantId, id, active);
        var isActive = active ? "active" : "deactivate";
        return !result
            ? BadRequest(new ResponseModel(StatusCodes.Status400BadRequest,
                new ErrorModel<string>(ResponseText.SomethingGoesWrong)))
            : Ok(new ResponseModel(StatusCodes.Status200OK,
                $"Template has been {isActive} successfully"));
    }
}
