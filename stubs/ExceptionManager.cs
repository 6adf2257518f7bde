// Stand-in for the exception library that ExceptionManager belongs to, which can't be had here.
using System;

namespace TorvaZa.FactoryTalk.ExceptionManagement
{
    public static class ExceptionManager
    {
        // A new exception of the same type as the original, with the given message and the original as inner exception.
        public static Exception CloneException(string message, Exception original)
        {
            try
            {
                return (Exception)Activator.CreateInstance(original.GetType(), message, original);
            }
            catch (MissingMethodException)
            {
                return new Exception(message, original);
            }
        }

        // Records an exception that the caller handles itself.
        public static void SwallowException(Exception exception)
        {
            System.Diagnostics.Trace.WriteLine("Swallowed: " + exception);
        }
    }
}
