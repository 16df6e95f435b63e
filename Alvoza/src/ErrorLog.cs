using System;
using System.Data.SqlClient;
using System.Web;

namespace Alvoza
{
    /// <summary>
    /// This class provides tracking of error conditions.
    /// </summary>
    public class ErrorLog
    {
        /// <summary>
        /// Uses its own "&lt;group&gt;" token, which differs from the "&lt;groupname&gt;" token in
        /// NotificationMessages. Fill it with GetErrorMessage.
        /// </summary>
        public const string NoEmailForOwnerAndCoOwner = "An email notification was " +
            "unable to be sent to the owners and co-owners of the group, <group>, " +
            "because no email addresses were found.";

        /// <summary>
        /// This function allows replacement of the <group> string indicator with the
        /// correct group text.
        /// </summary>
        /// <param name="message">Message in which the replacement will take place.</param>
        /// <param name="group">String with which to replace the indicator</param>
        /// <returns>The string with the indicators replaced if needed.</returns>
        public static string GetErrorMessage(string message, string group)
        {
            // With a null group the message is returned unchanged, including the "<group>" token.
            string returnString = message;

            if (group != null)
            {
                returnString = returnString.Replace("<group>", group);
            }

            return returnString;
        }

        /// <summary>
        /// Function to add an error log entry
        /// </summary>
        /// <param name="errorText">Text of error to be logged</param>
        public static void AddErrorLog(string type, string errorText)
        {
            // The insert runs on this connection, and Close is only reached if ExecuteNonQuery
            // succeeds. A failed insert throws to the caller.
            GMPDBConnection conn = new GMPDBConnection("AddErrorLog");

            // A null errorText throws NullReferenceException when Length is read.
            string cleanErrorText = errorText;

            // Make sure the resulting string length is not longer than the table field
            // size, 2000 characters.
            if (cleanErrorText.Length > 2000)
            {
                // Example: a 2500-character text is stored as its first 2000 characters, so the
                // end of a long stack trace is lost.
                cleanErrorText = cleanErrorText.Substring(0, 2000);
            }

            // Build the SQL command
            string command = "INSERT dbo.Errors (ErrorType, ErrorText) VALUES (" +
                "@ErrorType, @ErrorText)";

            // Execute the SQL command
            SqlCommand sqlComm = new SqlCommand(command, conn.Connection);
            sqlComm.Parameters.AddWithValue("@ErrorType", type);
            sqlComm.Parameters.AddWithValue("@ErrorText", cleanErrorText);
            sqlComm.ExecuteNonQuery();

            // Close the connection
            conn.Close();
        }

        /// <summary>
        /// Function to add an error log entry
        /// </summary>
        /// <param name="ex">Exception to be logged</param>
        public static void AddErrorLog(Exception ex)
        {
            // The message text is built before the rethrow, so the log entry keeps the original
            // exception's ToString output.
            string error = "Exception was thrown\n\n" + ex.ToString();

            // The rethrow catches itself straight away. Its only effect is to let a debugger break
            // on first-chance exceptions, and "throw ex" resets the exception's stack trace after
            // the text above has been captured.
            try
            {
                // Rethrow exception to VS debugger.
                throw ex;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // If this exception class is thrown we should not be handling it,
                // so throw.  If we catch this exception and continue, subsequent
                // database access will fail.
                return;
            }
            catch (Exception)
            {
                // Do not handle this exception.
            }

            // Every other exception falls through to here and is written as type "Exception".
            AddErrorLog("Exception", error);
        }

        /// <summary>
        /// Function to add an error log entry
        /// </summary>
        /// <param name="ex">Exception to be logged</param>
        public static void AddErrorLog(Exception ex, HttpResponse response)
        {
            // Same flow as the overload above, then the user is sent to the generic error page.
            string error = "Exception was thrown\n\n" + ex.ToString();

            try
            {
                // Rethrow exception to VS debugger.
                throw ex;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // If this exception class is thrown we should not be handling it,
                // so throw.  If we catch this exception and continue, subsequent
                // database access will fail.
                return;
            }
            catch (Exception)
            {
                // Do not handle this exception.
            }

            AddErrorLog("Exception", error);

            // The number is the Mess query value the error page reads. Its meaning is defined by
            // that page.
            int errorNum = 39;
            string redirectPath = "~/GroupManager/ErrorPage.aspx?Mess=" + errorNum.ToString();

            // Response.Redirect(string) ends the response by raising ThreadAbortException in the
            // caller. That is why the overloads above return quietly on that exception type.
            response.Redirect(redirectPath);
        }

        /// <summary>
        /// Function to add an error log entry
        /// </summary>
        /// <param name="ex">Exception to be logged</param>
        public static void AddErrorLog(Exception ex, string userName, string userDomain,
            HttpResponse response)
        {
            string error = "Exception was thrown while page accessed as - " + userDomain +
                @"\" + userName + "\n\n" + ex.ToString();

            try
            {
                // Rethrow exception to VS debugger.
                throw ex;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // If this exception class is thrown we should not be handling it,
                // so throw.  If we catch this exception and continue, subsequent
                // database access will fail.
                return;
            }
            catch (Exception)
            {
                // Do not handle this exception.
            }

            AddErrorLog("Exception", error);

            int errorNum = 39;
            string redirectPath = "~/GroupManager/ErrorPage.aspx?Mess=" + errorNum.ToString();

            // The log is written before the redirect, because the redirect aborts the thread and
            // no code after it runs.
            response.Redirect(redirectPath);
        }

    }
}
