/*
 * Gives the folder the running application was loaded from, read through AppContext.BaseDirectory
 * on every access.
 */
using System;

namespace Intel.GALDETRO.Common.Paths
{
    public static class Paths
    {
        /// <summary>
        /// The application's own folder
        /// </summary>
        public static string CurrentDirectory
        {
            get
            {
                return AppContext.BaseDirectory;
            }
        }
    }
}
