/*
 * Declares an authorized controller routed at api/notification that has an empty constructor and
 * no actions of its own.
 */
using AutoMapper;
using Infrastructure;
using Shared.Constant;
using Models;
using Models.VM;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("api/notification")]
    [Authorize]
    public class NotificationController : BaseController
    {
        public NotificationController()
        {
        }
    }
}
