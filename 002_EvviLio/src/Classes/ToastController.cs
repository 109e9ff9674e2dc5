/*
 * Shows a toast notification through ToastLibrary.dll, reached only by reflection and only when
 * OsVersion reports a system above Windows 8. The static constructor loads the assembly, resolves
 * ToastLibrary.Toast and calls its TryCreateShortcut once, on first use of the class. Each call
 * builds a new Toast instance and invokes the named public method with no arguments.
 */
using System;
using System.Reflection;
using System.Windows;
using EvviLio.Common;

namespace EvviLio.Classes
{
    static class ToastController
    {
        private static Assembly toastLibrary;
        private static Type Toast;
        /// <summary>
        /// Set once in the static constructor; when false the assembly and type are never loaded,
        /// and both invoking methods return before touching the null Toast field.
        /// </summary>
        private static bool Toastable;
        static ToastController()
        {
            Toastable = OsVersion.Instance.AboveWin8;
            string toastFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"ToastLibrary.dll");
            if (Toastable)
            {
                // LoadFrom is given a path under the application base directory, so the DLL is
                // found regardless of the working directory; a missing file throws from the static constructor.
                toastLibrary = Assembly.LoadFrom(toastFilePath);
                Toast = toastLibrary.GetType("ToastLibrary.Toast");
                TryCreateShortcut();
            }
        }
        public static void ShowToastNotification()
        {
            if (!Toastable)
                return;
            object toastObject;
            MethodInfo method = LoadMethod("ShowToastNotification", out toastObject);
            method.Invoke(toastObject, null);
        }
        private static void TryCreateShortcut()
        {
            if (!Toastable)
                return;
            object toastObject;
            MethodInfo method = LoadMethod("TryCreateShortcut", out toastObject);
            method.Invoke(toastObject, null);
        }

        /// <summary>
        /// Uses the parameterless constructor for each call, so no Toast instance is kept between
        /// calls.
        /// </summary>
        private static MethodInfo LoadMethod(string methodName, out object obj)
        {
            obj = Activator.CreateInstance(Toast);
            return Toast.GetMethod(methodName);
        }

        private static void GetTypes()
        {
            Assembly toastAssembly = Assembly.LoadFrom(@"ToastLibrary.dll");
            foreach (Type m in toastAssembly.GetTypes())
            {
                Console.WriteLine(m.FullName);
            }
        }
    }
}
