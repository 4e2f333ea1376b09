/*
 * Builds and runs the web host for the Solr API. It registers controllers, Swagger, CORS policies
 * and security services, then overrides the security library's JWT and identity settings after all
 * other configuration has run. It also sets up Serilog file logging, and finally assembles the
 * request pipeline in the order that authentication and authorization require.
 */
global using Serilog;
using Microsoft.OpenApi.Models;
using ARC.Security.Lib;
using ARC.Security.Lib.Extensions;
using ARC.Solr.Lib.Interfaces;
using ARC.Solr.Api.Services;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var configuration = builder.Configuration;

        // Add services to the container.

        builder.Services.AddControllers();
        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();

        builder.Services.ConfigureArcSwagger();
        builder.Services.ConfigureArcCorsPolicies(configuration.GetSection("CorsAllowedHosts:General").Value, configuration.GetSection("CorsAllowedHosts:Restricted").Value);
        builder.Services.ConfigureArcSecurityServices(configuration);
        // PostConfigure runs after every Configure call, so these values replace any that
        // ConfigureArcSecurityServices set.
        builder.Services.PostConfigure<ArcSecurityLibOptions>(options =>
        {
            options.JwtOptions = new ArcSecurityLibJwtOptions
            {
                JwtPublicKey = configuration.GetSection("JwtConfig:RsaPublicKey").Value,
                JwtPrivateKey = configuration.GetSection("JwtConfig:RsaPrivateKey").Value,
                JwtIssuer = configuration.GetSection("JwtConfig:Issuer").Value,
                JwtAudience = configuration.GetSection("JwtConfig:Audience").Value
            };
            
            // Google Identity Service can be removed if it is not going to be supported uniformly across our systems
            options.GoogleIdentityOptions = new GoogleIdentityOptions
            {
                PublicKey = configuration.GetSection("Google:Identity:PublicKeyApiJwk").Value,
                Issuer = configuration.GetSection("Google:Identity:Issuer").Value,
                Audience = configuration.GetSection("Google:ClientId").Value
            };
        });

        // Scoped means one SolrService per request, although all of them share its static
        // HttpClient.
        builder.Services.AddScoped<ISolrService, SolrService>();

        // Configure Serilog
        var levelStr = configuration.GetSection("Logging:LogLevel:Microsoft.AspNetCore").Value;
        // Enum.TryParse is case-sensitive here. A missing value, or a level Serilog lacks such as
        // Trace or None, falls back to Warning.
        if (!Enum.TryParse(levelStr, out Serilog.Events.LogEventLevel level))
        {
            level = Serilog.Events.LogEventLevel.Warning;
        }

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(level)
            .WriteTo.File(Path.Combine(@"Log/", ".log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1073741824,
                rollOnFileSizeLimit: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 31)
            .CreateLogger();
        builder.Host.UseSerilog(logger: null, dispose: false, providers: null);

        var app = builder.Build();

        // Configure the HTTP request pipeline.

        if (app.Environment.IsDevelopment() || configuration.GetValue<bool>(key: "AppConfig:UseSwagger"))
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();

        // CORS must come before authentication so that preflight requests get their headers.
        app.UseCors();

        // Authentication must run before authorization, which reads the user it establishes.
        app.UseAuthentication();
        app.UseAuthorization();

        app.MapControllers();

        app.Run();
    }
}
