/*
 * Exposes an anonymous GET at api/DatabaseVersion that returns the highest dbversion value in the
 * DBVersion table of the application database.
 */
using System;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.Utils.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using System.Reflection;

namespace PELDEBEX.ServerCluster.Personal
{
    [Route("api/[Controller]")]
    public class DatabaseVersionController : ControllerBase
    {
        private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        [AllowAnonymous]
        [HttpGet]
        public int Get()
        {
            try
            {
                using var access = Access.NewAccess(DataSourceKey.AppDataSourceKey);
                access.Query("select max(dbversion) from DBVersion",null,30);
                // Reads the single value of the one-column result as an int.
                return DataBroker.LoadListOne<int>(access);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get the database version");
                // The caller gets only a fixed message; the cause appears only in the log.
                throw new ApplicationException("Cannot get database version.");
            }
        }
    }
}
