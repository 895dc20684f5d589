/*
 * Archives items in two stages against MySQL. MoveCloseItemsToArchiveFolder sets the Folder of
 * closed items to the archive folder name. MoveToArchive then copies every row in that folder into
 * SelraNiaArchive.Items and deletes it from Items in one transaction. Each method opens its own
 * connection through Open and logs only when rows were affected, so a closed item reaches the
 * archive database only after the first stage has run.
 */
using System.Configuration;
using MySqlConnector;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Archive
{
    /// <summary>
    /// Moves closed items into the archive folder, and the archive folder's items into
    /// database SelraNiaArchive.
    /// </summary>
    public class ArchiveLogic
    {
        public static ArchiveLogic Modal = new ArchiveLogic();

        const string ArchiveFolder = "Archive";

        public void MoveCloseItemsToArchiveFolder()
        {
            using (var connection = Open())
            using (var command = new MySqlCommand("UPDATE Items SET Folder = @folder WHERE IsClosed AND Folder <> @folder", connection))
            {
                command.Parameters.AddWithValue("@folder", ArchiveFolder);
                // The Folder <> @folder filter skips rows already in the archive folder, so moved
                // counts only newly moved items and a repeat call logs nothing.
                int moved = command.ExecuteNonQuery();
                if (moved > 0)
                    Log.ServerLog.Info($"Moved {moved} closed items to the archive folder");
            }
        }

        public void MoveToArchive()
        {
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            using (var command = new MySqlCommand("INSERT INTO SelraNiaArchive.Items (Id, Title, Folder, IsClosed) SELECT Id, Title, Folder, IsClosed FROM Items WHERE Folder = @folder", connection, transaction))
            {
                command.Parameters.AddWithValue("@folder", ArchiveFolder);
                int moved = command.ExecuteNonQuery();
                // The same command and its @folder parameter are reused; both statements run
                // before Commit, so if either throws, disposing the uncommitted transaction rolls
                // back the copy together with the delete.
                command.CommandText = "DELETE FROM Items WHERE Folder = @folder";
                command.ExecuteNonQuery();
                transaction.Commit();
                if (moved > 0)
                    Log.ServerLog.Info($"Moved {moved} items to the archive database");
            }
        }

        /// <summary>
        /// Returns an opened connection that the caller owns and must dispose; each call builds a
        /// new one from the SelraNia connection string.
        /// </summary>
        static MySqlConnection Open()
        {
            var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["SelraNia"].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
