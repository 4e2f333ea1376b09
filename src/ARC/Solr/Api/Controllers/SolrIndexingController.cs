/*
 * Exposes tenant-scoped endpoints that add documents to the Solr index and remove them, handing
 * the work to ISolrService. Both actions turn an ArcException into a response carrying that
 * exception's own HTTP status code, and turn any other exception into a logged 500. The
 * constructor also lays out a folder tree for upload payloads every time the controller is built.
 */
using ARC.Foundation.Lib.Exceptions;
using ARC.Security.Lib.Middleware;
using ARC.Solr.Lib.DTO;
using ARC.Solr.Lib.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace ARC.Solr.Api.Controllers
{
	[Route("api/[controller]")]
	[ApiController]
	public class SolrIndexingController : ControllerBase
	{
		private readonly IConfiguration _configuration;
		private readonly string _uploadRoot;
		private readonly int _numUploadSubfolders;
		private readonly List<string> _uploadSubfolders = new List<string>();
		private readonly Random _rand = new Random();
		private readonly ISolrService _solr;
		private readonly ILogger<SolrIndexingController> _logger;

		public SolrIndexingController(IConfiguration configuration, ISolrService solr, ILogger<SolrIndexingController> logger)
		{
			_configuration = configuration;

			// A missing or empty setting falls back to a relative folder under App_Data.
			_uploadRoot = _configuration.GetSection("SolarConfiguration:IndexingPayloadUploadRoot").Value;
			if (string.IsNullOrEmpty(_uploadRoot))
			{
				_uploadRoot = "App_Data\\SolrPayloads";
			}

			// A missing or non-numeric setting gives 10 folders; a setting of "4" gives folders 0
			// to 3, and zero or a negative value gives none.
			if (!int.TryParse(_configuration.GetSection("SolarConfiguration:NumIndexingPayloadUploadFolders").Value, out _numUploadSubfolders))
			{
				_numUploadSubfolders = 10;
			}

			for (int i = 0; i < _numUploadSubfolders; ++i)
			{
				_uploadSubfolders.Add(Path.Combine(_uploadRoot, $"{i}"));
			}

			// Directory.CreateDirectory does nothing for a folder that already exists, so repeated
			// construction is harmless.
			foreach (var subFolder in _uploadSubfolders)
			{
				Directory.CreateDirectory(subFolder);
			}

			_solr = solr;
			_logger = logger;
		}

		[HttpPost("{tenantId}")]
		[Tenant(Roles = "SysAdmin, Editor")]
		public async Task<ActionResult> Index(Guid tenantId, [FromBody] List<SolrDocJson> jsonDocs)
		{
			try
			{
				await _solr.Index(tenantId, jsonDocs);
				return Ok();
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

		[HttpDelete("id")]
		[Tenant(Roles = "SysAdmin, Editor")]
		public async Task<ActionResult> Delete(Guid id)
		{
			try
			{
				_logger.LogInformation("Will delete item ...");
				// The tenant comes from the caller's "tenant_id" claim rather than the route. If
				// that claim is absent, FindFirst yields null, the access throws, and the general
				// catch returns 500.
				await _solr.DeleteIndex(Guid.Parse(User.FindFirst("tenant_id").Value), id);
				return Ok(); 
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
	}
}
