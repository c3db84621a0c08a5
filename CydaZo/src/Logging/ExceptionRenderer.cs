/*
 * Adds an NLog layout renderer, registered as gnaudio-exception, that writes a logged exception
 * and its inner exceptions, each with its type name, message and stack trace, for at most five
 * levels.
 */
using NLog.Config;
using NLog.LayoutRenderers;
using System;
using System.Text;

namespace CydaZo.Logging
{
    [LayoutRenderer("gnaudio-exception")]
    [ThreadAgnostic]
    public class ExceptionRenderer : LayoutRenderer
    {
        /// <summary>
        /// The count includes the outer exception, so at most four inner exceptions are printed.
        /// </summary>
        private const int MaxDepth = 5;

        protected override void Append(StringBuilder builder, NLog.LogEventInfo logEvent)
        {
            // Events without an exception render as nothing.
            if (logEvent.Exception == null)
            {
                return;
            }

            Flatten(builder, logEvent.Exception);
        }

        private void Flatten(StringBuilder builder, Exception exception)
        {
            for (int i = 0; exception != null && i < MaxDepth; i++, exception = exception.InnerException)
            {
                PrintException(builder, exception);
            }
        }

        private void PrintException(StringBuilder builder, Exception ex)
        {
            builder.AppendLine();
            builder.AppendLine($"{ex.GetType().Name}: {ex.Message}");
            builder.Append(ex.StackTrace);
            if (ex.InnerException != null)
            {
                builder.AppendLine();
                // The separator is printed whenever an inner exception exists, even when MaxDepth
                // then stops before printing it.
                builder.Append("--------");
            }
        }
    }
}
