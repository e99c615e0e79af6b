using Infrastructure.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models.Dto;

namespace API.Controllers;

[Route("api/test")]
[Authorize]
public class TestController : BaseController
{
    private readonly IEmailService emailService;
    private readonly IHostEnvironment hostEnvironment;

    public TestController(IEmailService emailService, IHostEnvironment hostEnvironment)
    {
        this.emailService = emailService;
        this.hostEnvironment = hostEnvironment;
    }


    [HttpGet("email")]
    public async Task<IActionResult> SendEmail(string email)
    {
        await emailService.SendEmailWithTemplate(new EmailTemplateDataDto("Test", email,
            Path.Combine(hostEnvironment.ContentRootPath, "wwwroot", "EmailTemplates"), "emailTesting.html"));
        return Ok();
    }
}
