/*
 * Pairs an ErrorType with message text and offers two static helpers that return a list for the
 * caller to keep: one appends to it, the other starts over.
 */
using ELLEVIOUtils.Enums;
using System;
using System.Collections.Generic;

namespace VelreRia
{
    public class ErrorMessage
    {
        public ErrorType Type { get; set; }
        public string Error { get; set; }

        public ErrorMessage(ErrorType type, string error)
        {
            Type = type;
            Error = error;
        }

        /// <summary>
        /// Creates the list when it is null; for example, passing null and ErrorAddOS yields a
        /// one-element list.
        /// </summary>
        public static List<ErrorMessage> AddErrorMessage(List<ErrorMessage> list, ErrorMessage message)
        {
            try
            {
                if (list == null) { list = new List<ErrorMessage>(); }
                list.Add(message);
            } catch (Exception)
            {
                //Do nothing
            }
            return list;
        }

        /// <summary>
        /// Ignores the incoming list and returns a fresh list holding only the given message.
        /// </summary>
        public static List<ErrorMessage> SetErrorMessage(List<ErrorMessage> list, ErrorMessage message)
        {
            try
            {
                list = new List<ErrorMessage>();
                list.Add(message);
            }
            catch (Exception)
            {
                //Do nothing
            }
            return list;
        }
    }
}
