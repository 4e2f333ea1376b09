/*
 * Runs tenant-restricted Solr searches and serves CSV files from the App_Data folder. Search
 * requests are rewritten so that the caller's query can only match documents carrying the route's
 * tenant id, and are then passed to ISolrService.ExecuteSearch. Failures map to status codes the
 * same way as in the indexing controller.
 */
using ARC.Foundation.Lib.Exceptions;
using ARC.Security.Lib.Middleware;
using ARC.Solr.Lib.DTO;
using ARC.Solr.Lib.Interfaces;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;

namespace ARC.Solr.Api.Controllers
{
	[Route("api/[controller]")]
	[ApiController]
	[EnableCors("General")]
	public class SolrSearchController : ControllerBase
	{
		private readonly ISolrService _solr;
		protected readonly IConfiguration _config;
		private readonly ILogger<SolrSearchController> _logger;

		public SolrSearchController(ISolrService solrService, IConfiguration config, ILogger<SolrSearchController> logger)
		{
			_solr = solrService;
			_config = config;
			_logger = logger;
		}

		[HttpPost("{tenantId}")]
		[Tenant(Roles = "SysAdmin")]
		public async Task<ActionResult<SearchResult>> Post(Guid tenantId, [FromForm] string query = "*:*", [FromForm] int offset = 0, [FromForm] int max = 100,
			string filterQuery = null, string sortBy = null, [FromForm] string fieldList = null, int maxHiglightSnippets = 1)
		{
			try
			{
				// Restrict the search to the given tenant

				var nestedQuery = query.Trim().Replace("\\", "\\\\").Replace("\"", "\\\"");
				// The query title:"x" becomes _query_:"title:\"x\"" AND tenant_id_s:<tenantId>,
				// and the default *:* matches every document of that tenant.
				query = $"_query_:\"{nestedQuery}\" AND tenant_id_s:{tenantId}";

				return Ok(await _solr.ExecuteSearch(query, offset, max, filterQuery, sortBy, fieldList, maxHiglightSnippets));
			}
			catch (ArcException a)
			{
				_logger.LogWarning(a.Message);
				return new StatusCodeResult((int)a.HttpStatusCode);
			}
			catch (Exception e)
			{
				_logger.LogError($"{e.Message}{Environment.NewLine}{e.StackTrace}");
				return new StatusCodeResult(StatusCodes.Status500InternalServerError);
			}
		}

        [HttpGet("get-file")]
        public FileContentResult GetFile(string fileName)
        {
            // Path.GetFileName drops any directory part, so only a bare name is looked up inside
            // App_Data.
            fileName = Path.GetFileName(fileName);

            // The check is a substring test, so report.csv.bak is left unchanged while report
            // becomes report.csv.
            if (!fileName.Contains(".csv"))
            {
                fileName += ".csv";
            }

            var folderName = Path.Combine(Directory.GetCurrentDirectory(), "App_Data");
            var filePath = Path.Combine(folderName, fileName);

            if (!System.IO.File.Exists(filePath))
            {
                // This exception is not caught here.
                throw new FileNotFoundException();
            }

            var contentType = "application/octet-stream";
            var fileBytes = System.IO.File.ReadAllBytes(filePath);

            return new FileContentResult(fileBytes, contentType)
            {
                FileDownloadName = fileName
            };
        }
	}
}
