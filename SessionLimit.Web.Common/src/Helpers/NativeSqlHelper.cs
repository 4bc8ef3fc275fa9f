using SessionLimit.Web.Common.Constants;
using System.Data;

namespace SessionLimit.Web.Common.Helpers
{
    /// <summary>
    /// Provides helper methods for executing native SQL operations directly against a database.
    /// Implements the Singleton pattern for centralized access to SQL-related utilities.
    /// </summary>
    public class NativeSqlHelper : Generic.Singleton<NativeSqlHelper>
    {
        /// <summary>
        /// Executes a stored procedure on the database and returns a response object indicating
        /// success or failure.
        /// </summary>
        /// <param name="groomingType">
        /// The type of grooming operation to perform, as defined in the GroomingTypeEnum enumeration.
        /// </param>
        /// <param name="conStr">
        /// The encrypted connection string to the database. The string is decrypted before use.
        /// </param>
        /// <param name="dataAge">
        /// The minimum age of the data, in days, to be processed by the stored procedure.
        /// </param>
        /// <param name="numbersToBeDeleted">
        /// The maximum number of records to be affected or deleted by the operation. Set to 0 to
        /// indicate no limit.
        /// </param>
        ///
        /// <returns>
        /// A <see cref="ValueTuple"/> containing a boolean result and message.
        /// The boolean indicates whether the operation was successful.
        /// </returns>
        public (bool, string) ExecuteSP(GroomingTypeEnum groomingType, string conStr, int dataAge, int numbersToBeDeleted)
        {
            try
            {
                // The decrypted connection string exists only in this scope; the using blocks
                // close the connection even when an exception is thrown.
                using (var conn = new SqlConnection(conStr.ToDecrypt(ApplicationStatics.ProcudctGUIDStr)))
                using (var command = new SqlCommand("SP_SessionLimitGrooming", conn) { CommandType = System.Data.CommandType.StoredProcedure })
                {
                    // groomingType is not sent to the procedure, so every grooming type runs the
                    // same call.
                    command.Parameters.AddWithValue("@DATA_AGE", dataAge);
                    command.Parameters.AddWithValue("@NUMBERSTOBEDELETED", numbersToBeDeleted);

                    var rParam = new SqlParameter("@RESULT", SqlDbType.Int) { Direction = ParameterDirection.Output };
                    command.Parameters.Add(rParam);

                    conn.Open();
                    command.ExecuteNonQuery();

                    // Success is only the exact result code 1000 from the procedure; any other
                    // value, or DBNull which Convert turns into 0, counts as failure.
                    return (Convert.ToInt32(rParam.Value) == 1000, string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.Write(ex.ToString(), 7025, true, null, (MethodBase.GetCurrentMethod())?.DeclaringType?.Name, false);
                // The exception text is logged above; only a general message goes back to the
                // caller.
                return (false, MessageConstants.UnwantedErrorOccurred);
            }
        }
    }
}
