using AutoMapper;
using Infrastructure;
using Infrastructure.Services;
using Infrastructure.Services.Contract;
using Shared.Constant;
using Models;
using Models.Db.Users;
using Models.VM;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("api/profile")]
    [Authorize]
    public class ProfileController : BaseController
    {
        private readonly UserManager<ApplicationUser> userManager;
        private readonly ITenantService tenantService;
        private readonly IGoogleCloudStorageService googleCloudStorageService;

        public ProfileController(UserManager<ApplicationUser> userManager, ITenantService tenantService, IGoogleCloudStorageService googleCloudStorageService)
        {
            this.userManager = userManager;
            this.tenantService = tenantService;
            this.googleCloudStorageService = googleCloudStorageService;
        }

        [HttpPost("")]
        public async Task<object> Update(ProfileVM vm)
        {
            try
            {
                var user = await userManager.FindByIdAsync(UserId);

                if (user is null)
                {
                    return BadRequest(new ResponseModel(404, new { message = ResponseText.UserNotFound }));
                }
                user.FirstName = vm.FirstName ?? string.Empty;
                user.LastName = vm.LastName ?? string.Empty;
                user.PhoneNumber = vm.Phone ?? string.Empty;
                var res = await userManager.UpdateAsync(user);

                if (!string.IsNullOrEmpty(vm.CurrentPassword) && !string.IsNullOrEmpty(vm.NewPassword) && vm.NewPassword.Equals(vm.ConfirmNewPassword))
                {
                    var isCurrentPasswordMatch = await userManager.CheckPasswordAsync(user, vm.CurrentPassword);
                    if (isCurrentPasswordMatch)
                    {
                        var passwordRes = await userManager.ChangePasswordAsync(user, vm.CurrentPassword, vm.NewPassword);
                        if (!passwordRes.Succeeded)
                        {
                            return BadRequest(new ResponseModel(400, new { message = string.Join(" ", passwordRes.Errors.Select(x => x.Description)) }));
                        }
                    }
                    else
                    {
                        return BadRequest(new ResponseModel(404, new { message = ResponseText.CurrentPasswordIncorrect }));
                    }

                }
                return !res.Succeeded ? BadRequest(new ResponseModel(400, new { message = ResponseText.SomethingGoesWrong })) :
                    Ok(new ResponseModel(200, ResponseText.ProfileUpdated));
            }
            catch (Exception e)
            {
                return BadRequest(new ResponseModel(400, new { message = e.Message }));
            }
        }

        [HttpPost("image")]
        public async Task<object> UpdateImage([FromForm] ProfileImgVM vm)
        {
            if (vm.Photo == null)
            {
                return BadRequest(new ResponseModel(400, new { message = "Profile image is required" }));
            }
            string fileExtension = Path.GetExtension(vm.Photo.FileName).ToLower();
            if (!Shared.Constant.AllowedFileExtensions.ImageExtensions.Contains(fileExtension)) {
                return BadRequest(new ResponseModel(400, "Only image file extension is allowed " + string.Join(",", Shared.Constant.AllowedFileExtensions.ImageExtensions)));
            }
            IdentityResult res = new IdentityResult();
            try
            {
                var user = await userManager.FindByIdAsync(UserId);

                if (user is null)
                {
                    return BadRequest(new ResponseModel(400, new { message = "User not found" }));
                }

                var oldImageUrl = user.ProfileImageUrl;
                string path = $"user_profile/{UserId}/{Guid.NewGuid():N}{fileExtension}";
                var fileRes = await googleCloudStorageService.UploadPublicFileAsync(vm.Photo, path);

                user.ProfileImageUrl = fileRes.Url;
                res = await userManager.UpdateAsync(user);

                if ( res.Succeeded && !string.IsNullOrEmpty(oldImageUrl) )
                {
                    await googleCloudStorageService.DeleteFileAsync(oldImageUrl, false);
                }
            }
            catch (Exception ex) {
                return BadRequest(new ResponseModel(400, new { message = ex.Message }));
            }
            
            return !res.Succeeded ? BadRequest(new ResponseModel(400, new { message = "Something goes wrong, Please try again" })) :
                Ok(new ResponseModel(200, "Profile image upload successfully"));

        }
    }
}
