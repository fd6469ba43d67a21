#region Using Directives

using System;
using System.Configuration;

#endregion Using Directives

namespace Encore.DI
{
    public static class DIContext
    {
        /// <summary>
        /// Creates the type whose assembly-qualified name the appSettings entry of that name holds.
        /// </summary>
        public static object GetObject(string name)
        {
            return Activator.CreateInstance(Type.GetType(ConfigurationManager.AppSettings[name], true));
        }
    }
}
