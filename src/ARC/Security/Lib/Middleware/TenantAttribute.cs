using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ARC.Security.Lib.Middleware
{
	// Lets through an authenticated caller whose token is for the route's tenant and holds one of the roles
	public class TenantAttribute : Attribute, IAuthorizationFilter
	{
		// Comma-separated
		public string Roles { get; set; }

		public void OnAuthorization(AuthorizationFilterContext context)
		{
			var user = context.HttpContext.User;
			if (user.Identity?.IsAuthenticated != true)
			{
				context.Result = new ChallengeResult();
				return;
			}

			var routeTenantId = context.RouteData.Values["tenantId"]?.ToString();
			var tenantMatches = routeTenantId == null || string.Equals(routeTenantId, user.FindFirst("tenant_id")?.Value, StringComparison.OrdinalIgnoreCase);
			var roles = Roles.Split(',', StringSplitOptions.TrimEntries);
			if (!tenantMatches || !roles.Any(user.IsInRole))
			{
				context.Result = new ForbidResult();
			}
		}
	}
}
