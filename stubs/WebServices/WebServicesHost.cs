// Stand-in for the outside web services the program calls (each service in a file of its own here),
// served on 127.0.0.1 in the host's process.
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebServices
{
    public static class WebServicesHost
    {
        /// <summary>Folder of the services' data files (copied beside the assembly).</summary>
        public static string DataPath => Path.Combine(AppContext.BaseDirectory, "WebServicesData");

        /// <summary>Starts the services on a free port of 127.0.0.1 and returns their base address, e.g. http://127.0.0.1:5123.</summary>
        public static string Start()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            WebApplication app = builder.Build();
            // Each service maps its routes here.
            LLMService.Map(app);
            TrafficService.Map(app);
            MetarService.Map(app);
            ParkingService.Map(app);
            ReadAloudService.Map(app);
            SpeechRelayService.Map(app);
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First();
        }
    }
}
