/*
 * Loads an assembly from a file under appPath and calls a public static method on a named class by
 * reflection, using the first procedure entry of the given model and passing args through. The
 * return value is logged as JSON and wrapped in an already completed Task, so the work runs
 * synchronously on the caller's thread. Any failure is logged with its inner message and rethrown.
 */
using Library.Models;
using Newtonsoft.Json;
using Serilog.Core;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace TalmeRo.eAdaptorOutboundService.Extensions
{
    public static class InvokerHelper
    {
        public static Task<object> InvokeModelMethod(this RecipientIntegrationModel method, Logger _log, string appPath, params object[] args)
        {
            object result = null;

            try
            {

                if (method == null)
                    throw new Exception("Null Method.");
                if (method.procedures == null)
                    throw new Exception("Null Procedure");
                // Only procedures[0] is used below; any further entries are ignored.
                if (method.procedures.Count <= 0)
                    throw new Exception("Procedure count must be greater than zero.");

                _log.Information("INVOKE method: " + method.procedures[0].dllFile);

                var _assembly = System.Reflection.Assembly.LoadFrom(Path.Combine(appPath,method.procedures[0].dllFile));

                // Get the dll's type definition from the given dll file
                Type classType = _assembly.GetType(method.procedures[0].className);

                // With a null target, the named method must be public and static and must accept
                // args.
                result = classType.InvokeMember(
                        method.procedures[0].procedureName,
                        BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public
                        , null, null, args);

                _log.Information("Class InvokerHelper Result:" + JsonConvert.SerializeObject(result));

            }
            catch (Exception ex)
            {
                var inner = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                _log.Information("ERROR: " + ex.Message + " " + inner);
                throw ex;
            }

            return Task.FromResult(result);
        }
    }
}
