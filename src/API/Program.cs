using System.Text.Json.Serialization;
using DataAccess;
using DataAccess.Repository.Workspace;
using Hangfire;
using Hangfire.PostgreSql;
using Infrastructure.Services.Contract;
using Infrastructure.Services.Implementation;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.IdentityModel.Tokens;
using Models;
using Models.Db.Roles;
using Models.Db.Users;
using Shared.Constant;

// Set before the first Npgsql connection is opened, because Npgsql reads this switch when it first
// sets up how DateTime values are mapped.
AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var connectionString = builder.Configuration.GetConnectionString("DefaultConnection");
var appSettings = builder.Configuration.GetSection("AppSettings");
services.Configure<AppSettingsDto>(appSettings);
// Startup stops here if the AppSettings section or its Jwt part is absent: Get returns null and
// the dereference throws.
var jwt = appSettings.Get<AppSettingsDto>()!.Jwt!;
// The key has to be set before any feedback link is encrypted or decrypted by
// CampaignAutomatedService.
Shared.Helper.EncryptionHelper.SetKey(appSettings["EncryptionKey"]!);

services.AddDbContext<AppDbContext>(o => o.UseNpgsql(connectionString));
services.AddIdentity<ApplicationUser, UserRoles>().AddEntityFrameworkStores<AppDbContext>().AddDefaultTokenProviders();
services.AddAuthentication(o =>
{
    // AddIdentity sets cookie schemes as the defaults. Overriding all three after it makes a
    // missing or bad token produce a JWT 401 challenge rather than a cookie redirect.
    o.DefaultScheme = o.DefaultAuthenticateScheme = o.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
}).AddJwtBearer(o =>
{
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = jwt.Issuer,
        ValidAudience = jwt.Audience,
        IssuerSigningKey = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(jwt.Key!))
    };
    o.Events = new JwtBearerEvents
    {
        OnTokenValidated = context =>
        {
            // This runs only after the signature, issuer and audience checks pass. It then rejects
            // blocklisted tokens, so a revoked token fails with 401 even while it is still
            // unexpired.
            var token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (context.HttpContext.RequestServices.GetRequiredService<TokenValidationService>().IsTokenBlocklisted(token))
                context.Fail("Token has been revoked");
            return Task.CompletedTask;
        }
    };
});
services.AddCors(o => o.AddPolicy("appCors", p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()));
services.AddControllersWithViews(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
    .AddJsonOptions(o => o.JsonSerializerOptions.ReferenceHandler = ReferenceHandler.IgnoreCycles);
// Both one-second polls let queued and scheduled reminder jobs start within about a second of
// their due time.
services.AddHangfire(c => c.UseRecommendedSerializerSettings()
    .UsePostgreSqlStorage(o => o.UseNpgsqlConnection(connectionString), new PostgreSqlStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
services.AddHangfireServer(o => o.SchedulePollingInterval = TimeSpan.FromSeconds(1));
services.AddAutoMapper(c =>
{
    c.CreateMap<ApplicationUser, Models.VM.Me>();
    c.CreateMap<ApplicationUser, Models.Dto.Users.UserDto>();
    c.CreateMap<Tenant, Models.Dto.Tenant.TenantDto>();
});
services.AddSingleton<IFileProvider>(builder.Environment.ContentRootFileProvider);
// Singleton, because it is resolved from the request services inside the bearer event on every
// authenticated request.
services.AddSingleton<TokenValidationService>();
services.AddScoped<ITenantService, TenantService>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<IAuthTokenService, AuthTokenService>();
services.AddScoped<IEmailService, EmailService>();
services.AddScoped<IRoleService, RoleService>();
services.AddScoped<IUserService, UserService>();
services.AddScoped<WorkspaceRepository>();
services.AddScoped<IWorkspaceService, WorkspaceService>();
services.AddScoped<ITeamService, TeamService>();
services.AddScoped<IContactService, ContactService>();
services.AddScoped<ICustomFieldService, CustomFieldService>();
services.AddScoped<IConfigurationService, ConfigurationService>();
services.AddScoped<ITemplateService, TemplateService>();
services.AddScoped<IWorkFlowService, WorkFlowService>();
services.AddScoped<IGoogleCloudStorageService, GoogleCloudStorageService>();
services.AddScoped<ICampaignService, CampaignService>();
services.AddScoped<ICampaignAutomatedService, CampaignAutomatedService>();
services.AddScoped<IRenderViewService, RenderViewService>();

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    // Creates the schema only when the database is absent. The role seeding below checks first, so
    // restarts add no duplicate roles.
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();
    var roleManager = scope.ServiceProvider.GetRequiredService<RoleManager<UserRoles>>();
    foreach (var role in new[] { RolesName.Admin, RolesName.AdminStaff })
        if (!await roleManager.RoleExistsAsync(role))
            await roleManager.CreateAsync(new UserRoles { Name = role, DisplayName = role });
}

// Every unhandled exception becomes a 400 carrying its message. This is how the Check* methods
// that throw on duplicates report to the client.
app.UseExceptionHandler(a => a.Run(async context =>
{
    var error = context.Features.Get<IExceptionHandlerFeature>()?.Error;
    context.Response.StatusCode = StatusCodes.Status400BadRequest;
    await context.Response.WriteAsJsonAsync(new ResponseModel(400, new { message = error?.Message }));
}));
app.UseStaticFiles();
app.UseCors("appCors");
// Authentication has to run before authorization so that the user is set when policies are
// evaluated.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

public partial class Program { }
