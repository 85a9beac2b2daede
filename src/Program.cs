/*
 * Hosts the web application or runs a one-off import. Main first applies pending Entity Framework
 * migrations, ignoring any failure. It then either hands an import command to Import.All and
 * exits, or builds a Kestrel host that serves HTTP on the configured port, plus HTTPS on 443 when
 * a certificate file is present. Startup registers the MySQL-backed context and MVC, then sets up
 * static files, optional local storage and an ordered table of conventional routes.
 */
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.Server.Kestrel;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Models;
using Wlniao;
using Wlniao.IO;
using Wlniao.XServer;

public class Program
{
    public static void Main(string[] args)
    {
        try
		{
            using (var db = new MyContext())
            {
                // Any exception from migration is swallowed, so the server still starts when the
                // database cannot be reached.
                db.Database.Migrate();
            }
		}
        catch
		{
		}
        // "import <wkey> [change]" restores that tenant's tables from ichange/<wkey>/ and exits.
        if (args.Length > 1 && args[0] == "import")
        {
            // The third argument must be exactly "change" to rewrite wkey on imported rows; the
            // process ends after the import whether it succeeded or not.
            new Import(args[1], args.Length > 2 && args[2] == "change").All();
            return;
        }
        IWebHost host = new WebHostBuilder().UseKestrel().UseContentRoot(Directory.GetCurrentDirectory()).UseStartup<Startup>().UseKestrel(o =>
        {
            // 300 MiB (300 × 1024 × 1024 bytes) per request body.
            o.Limits.MaxRequestBodySize = 314572800;
            // appController.enroll reads the request body synchronously.
            o.AllowSynchronousIO = true;
            o.Listen(IPAddress.Any, XCore.ListenPort);
            // HTTPS is added only when server.pfx exists; the plain listener above is opened
            // either way.
            if (FileEx.Exists("server.pfx"))
            {
                o.Listen(IPAddress.Any, 443, listenOptions =>
                {
                    HttpsConnectionAdapterOptions httpsConnectionAdapterOptions = new HttpsConnectionAdapterOptions();
                    // Only TLS 1.2 is accepted on this listener.
                    httpsConnectionAdapterOptions.SslProtocols = SslProtocols.Tls12;
                    httpsConnectionAdapterOptions.ServerCertificate = new X509Certificate2("server.pfx", "PFX_PASSWORD");
                    listenOptions.UseHttps(httpsConnectionAdapterOptions);
                });
            }
        }).Build();
        host.Run();
    }
}
public class Startup
{
    public Startup(IHostingEnvironment env)
    {
    }
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddEntityFrameworkMySql().AddDbContext<MyContext>();
        // Endpoint routing is turned off so that the UseMvc route table in Configure is the one
        // used.
        services.AddMvc(o => o.EnableEndpointRouting = false);
    }
	public void Configure(IApplicationBuilder app)
    {
        //wwwroot 文件夹
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                // Every file served from wwwroot gets a wildcard CORS header, letting pages on
                // other origins load them.
                ctx.Context.Response.Headers.Add("Access-Control-Allow-Origin", new StringValues("*"));
            }
        });
        //如果启动了本地存储则创建文件系统映射
        if (XStorage.Local.Using)
        {
            // Local storage files are served from the site root, so a stored file's relative path
            // becomes its URL path. The folder is created first because PhysicalFileProvider
            // expects the directory to exist.
            string storageDirectory = PathTool.Map(XStorage.Local.Path);
            if (!Directory.Exists(storageDirectory))
            {
                Directory.CreateDirectory(storageDirectory);
            }
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(storageDirectory),
                RequestPath = ""
            });
        }
        //路由
        app.UseMvc(routes =>
        {
            // Routes are tried in the order listed, so these specific patterns come before the
            // generic ones below; for example /readme.txt goes to install/verify with filename
            // readme.
            routes.MapRoute(name: "UCenter", template: "ucenter/{op}", defaults: new { controller = "ucenter", action = "index", op = "" });
            routes.MapRoute(name: "Docs", template: "{filename}.txt", defaults: new { controller = "install", action = "verify" });
            routes.MapRoute(name: "Js", template: "jsapi.js", defaults: new { controller = "xcenter", action = "jsapi" });
            // Because action and op have defaults, this pattern also fits one- and two-segment
            // paths, such as /user meaning controller user, action index.
            routes.MapRoute(name: "Path", template: "{controller}/{action}/{op}", defaults: new { action = "index", op = "" });
            routes.MapRoute(name: "Home", template: "{action}", defaults: new { controller = "xcenter" });
            routes.MapRoute(name: "Root", template: "", defaults: new { controller = "xcenter", action = "index" });
            // These forms send remaining paths of one to three segments to xcenter's app action,
            // with the segments bound to app, path1 and path2.
            routes.MapRoute(name: "App0", template: "{app}", defaults: new { controller = "xcenter", action = "app" });
            routes.MapRoute(name: "App1", template: "{app}/{path1}", defaults: new { controller = "xcenter", action = "app" });
            routes.MapRoute(name: "App2", template: "{app}/{path1}/{path2}", defaults: new { controller = "xcenter", action = "app" });
        });
    }
}
