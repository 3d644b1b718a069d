/*
 * Exposes anonymous endpoints that return version metadata, the personal package zip, and a
 * random-byte payload of a requested size. The version file and zip paths are built once per
 * controller instance from the entry assembly's directory.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using PELDEBEX.Library.Version;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Personal
{
    [Route("api/[Controller]")]
    public class VersionController : ControllerBase
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly string _appLocation;
        private readonly string _versionInfoFile;
        private readonly string _zipFile;
        private readonly FastRandom _fastRandom;

        public VersionController()
        {
            _fastRandom = new FastRandom();
            var dir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
            _appLocation = $"{dir}../../../";
            _versionInfoFile = $"{_appLocation}personal_version.xml";
            _zipFile = Path.Combine(_appLocation, "personal.zip");
        }

        [AllowAnonymous]
        [HttpGet]
        public VersionInfo Get()
        {
            // Returns null, not an error, when the directory or version file is missing or the XML
            // cannot be read; read failures are logged.
            if (!Directory.Exists(_appLocation))
                return null;

            if (!System.IO.File.Exists(_versionInfoFile))
                return null;

            try
            {
                return _versionInfoFile.FromXmlFile<VersionInfo>();
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Can not load Version Info file`{0}`.", _versionInfoFile);
                return null;
            }
        }

        [AllowAnonymous]
        [HttpGet("Download")]
        public FileResult Download()
        {
            var result = new PhysicalFileResult(_zipFile, new MediaTypeHeaderValue("application/zip"));
            
            // Content length is set from the file's size on disk, so the file must exist when the
            // request is served.
            HttpContext.Response.ContentLength = new FileInfo(_zipFile).Length;

            return result;
        }

        [HttpGet("DownloadTest")]
        [AllowAnonymous]
        public FileResult DownloadTest(int size)
        {
            // The cap is 1,048,576 bytes: size 1048576 is served, while 1048577 throws.
            if (size>1_048_576)
                throw new ApplicationException("Maximum size to download is 1 Mega");

            // A negative size makes the array allocation throw, and zero yields an empty response.
            var data = new byte[size];
            _fastRandom.NextBytes(data);

            return new FileContentResult(data, new MediaTypeHeaderValue("application/zip"));
        }
    }
}
