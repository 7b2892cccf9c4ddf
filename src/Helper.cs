using System;
using System.IO;
using System.Windows.Threading;

namespace EasyBLE
{
    public static class Helper
    {
        /// <summary>
        /// The folder EasyBLE under the user's application-data folder, created when missing, with
        /// its trailing separator so that callers append a file name.
        /// </summary>
        public static string GetUserAppDataPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyBLE");
            Directory.CreateDirectory(path);
            return path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Queues the action on the object's dispatcher; queued actions run in the order given.
        /// </summary>
        public static void Dispatch(this DispatcherObject o, Action a)
        {
            o.Dispatcher.BeginInvoke(a);
        }
    }
}
