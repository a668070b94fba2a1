/*
 * Wraps one asynchronous SQLite connection and exposes create, read and delete helpers for five
 * tables: users, draft rows, form types, log entries and settings. The constructor gets the
 * connection from the platform dependency service and makes sure every table exists before any
 * method runs. Draft rows that share a Guid make up one draft, and the delete helpers remove
 * different subsets of those rows. Most write paths also record a message in the Logs table
 * through AddLogMessage, which swallows its own failures so logging never interrupts the caller.
 */
using TorraLin.Interfaces;
using TorraLin.Model;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace TorraLin.Data
{
    public class TorraLinDB
    {
        /// <summary>
        /// Shared by every method, so all of them go through the same database connection.
        /// </summary>
        readonly SQLiteAsyncConnection _connection;
        /// <summary>
        /// Each CreateTableAsync call is blocked on with Wait, so the tables exist once the
        /// constructor returns and queries can start at once. The cost is that the calling thread
        /// stalls while the tables are checked or created.
        /// </summary>
        public TorraLinDB()
        {
            _connection = DependencyService.Get<ISQLite>().GetConnection();
            _connection.CreateTableAsync<Users>().Wait();
            _connection.CreateTableAsync<DraftTypes>().Wait();
            _connection.CreateTableAsync<FormTypes>().Wait();
            _connection.CreateTableAsync<Logs>().Wait();
            _connection.CreateTableAsync<Settings>().Wait();
        }

#region DebugWrites
        /// <summary>
        /// Each count helper writes its figure to the Logs table rather than to a debug console.
        /// The delete methods call them before and after they delete, so each delete leaves two log
        /// rows showing the count before and after.
        /// </summary>
        public async Task DebugWriteFormTypesCount()
        {
            int count = await _connection.Table<FormTypes>().CountAsync();
            await AddLogMessage("Number of records in local db Forms - " + count);
        }
        public async Task DebugWriteUsersCount()
        {
            int count = await _connection.Table<Users>().CountAsync();
            await AddLogMessage("Number of records in local db Users - " + count);
        }
        public async Task DebugWriteDraftTypesCount()
        {
            int count = await _connection.Table<DraftTypes>().CountAsync();
            await AddLogMessage("Number of records in local db Drafts - " + count);
        }
        public async Task DebugWriteSettingsCount()
        {
            int count = await _connection.Table<Settings>().CountAsync();
            await AddLogMessage("Number of records in local db Settings - " + count);
        }
        public async Task DebugWriteLogsCount()
        {
        }

#endregion

#region DraftTypesRegion
        public async Task<int> AddDraftType(DraftTypes _draftType)
        {
            return await _connection.InsertAsync(_draftType);
        }

        /// <summary>
        /// The subquery picks the lowest ID for each Guid across all machine names, and only then
        /// filters by machine name. For example, with rows 3 (Guid A, X), 5 (Guid A, X) and 7 (Guid
        /// B, Y), it keeps IDs 3 and 7, and asking for X returns only row 3. A Guid whose lowest
        /// row has another machine name is left out.
        /// </summary>
        public async Task<List<DraftTypes>> GetListOfDraftsForMachineName(string _machineName)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE MachineName = ? AND ID IN (SELECT MIN(ID) FROM [DraftTypes] GROUP BY Guid)", _machineName);
        }

        /// <summary>
        /// Returns every row of the draft, whatever part of it each row belongs to.
        /// </summary>
        public async Task<List<DraftTypes>> GetDraftForGuid(string _draftGuid)
        {
            return await _connection.Table<DraftTypes>().Where(dt => dt.Guid == _draftGuid).ToListAsync();
        }
        public async Task<List<DraftTypes>> GetDraftForGuidForFieldCollectionIndex(string _draftGuid, int index, string machineName)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE Guid = ? AND FieldCollectionItemIndex = ? AND FieldCollectionMachineName = ?", _draftGuid, index, machineName);
        }
        public async Task<List<DraftTypes>> GetParagraphDraftForGuid(string _draftGuid, string _machineName, string _tidTerm)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE Guid = ? AND ParagraphMachineName = ? AND ParagraphCategory = ?", _draftGuid, _machineName, _tidTerm);
        }

        /// <summary>
        /// The flag column stands alone as the condition, so SQLite keeps rows where the stored
        /// boolean is nonzero. The next three queries use the same form for their flags.
        /// </summary>
        public async Task<List<DraftTypes>> GetMainDraftForGuid(string _draftGuid)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE Guid = ? AND isMainForm", _draftGuid);
        }
        public async Task<List<DraftTypes>> GetMainImagesDraftForGuid(string _draftGuid)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE Guid = ? AND isMainFormImage", _draftGuid);
        }
        public async Task<List<DraftTypes>> GetFieldDraftForGuid(string _draftGuid)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE Guid = ? AND isFieldCollection", _draftGuid);
        }
        public async Task<List<DraftTypes>> GetFieldImagesDraftForGuid(string _draftGuid)
        {
            return await _connection.QueryAsync<DraftTypes>("SELECT * FROM [DraftTypes] WHERE Guid = ? AND isFieldCollectionImage", _draftGuid);
        }


        /// <summary>
        /// Each delete has its own try block, so one failed row is skipped silently and the loop
        /// goes on to the rest.
        /// </summary>
        public async Task DeleteEntireDraftForGuid(string _draftGuid)
        {
            List<DraftTypes> _draftTypesList = await GetDraftForGuid(_draftGuid);

            await DebugWriteDraftTypesCount();

            foreach (DraftTypes _draftType in _draftTypesList)
            {
                try
                {
                    await _connection.DeleteAsync(_draftType);
                }
                catch (Exception ex)
                {
                }
            }

            await DebugWriteDraftTypesCount();
        }
        public async Task DeleteMainDraftForGuid(string _draftGuid)
        {
            List<DraftTypes> _draftTypesList = await GetDraftForGuid(_draftGuid);

            await DebugWriteDraftTypesCount();

            foreach(DraftTypes _draftType in _draftTypesList)
            {
                try
                {
                    // Keeps field-collection rows, field-collection image rows and paragraph rows,
                    // where ParagraphMachineName is set. Every other row of the draft is removed.
                    if (!_draftType.isFieldCollection && !_draftType.isFieldCollectionImage && _draftType.ParagraphMachineName == null)
                    {
                        await _connection.DeleteAsync(_draftType);
                    }
                }
                catch (Exception ex) { }
            }

            await DebugWriteDraftTypesCount();
        }
        public async Task DeleteDraftForGuidAndFieldCollectionIndex(string _draftGuid, int index, string machineName)
        {
            // Unlike the whole-draft delete, a single try block wraps the whole loop, so the first
            // failed delete stops the remaining ones. The error is discarded and the closing count
            // is still logged.
            try
            {
                List<DraftTypes> _draftTypesList = await GetDraftForGuidForFieldCollectionIndex(_draftGuid, index, machineName);

                await DebugWriteDraftTypesCount();

                foreach(DraftTypes _draftType in _draftTypesList)
                {
                    if (_draftType.FieldCollectionItemIndex == index)
                    {
                        await _connection.DeleteAsync(_draftType);
                    }
                }
            }
            catch (Exception ex) { }

            await DebugWriteDraftTypesCount();
        }
        /// <summary>
        /// Paragraph rows are matched on Guid, paragraph machine name and paragraph category
        /// together. A row that differs in any one of them is kept.
        /// </summary>
        public async Task DeleteParagraphDraftForGuid(string _draftGuid, string _machineName, string _tidTerm)
        {
            try
            {
                List<DraftTypes> _draftTypesList = await GetParagraphDraftForGuid(_draftGuid, _machineName, _tidTerm);

                await DebugWriteDraftTypesCount();

                foreach (DraftTypes _draftType in _draftTypesList)
                {
                    await _connection.DeleteAsync(_draftType);
                }
            }
            catch (Exception ex) { }

            await DebugWriteDraftTypesCount();
        }
#endregion

#region FormTypes
        public async Task<List<FormTypes>> GetFormTypes()
        {
            return await _connection.Table<FormTypes>().ToListAsync();
        }

        public async Task<FormTypes> GetFormTypeByID(int _id)
        {
            // FirstOrDefaultAsync returns null when no row has that ID.
            return await _connection.Table<FormTypes>().Where(ct => ct.ID == _id).FirstOrDefaultAsync();
        }
        public async Task<FormTypes> GetFormTypeByMachineName(string _machineName)
        {
            return await _connection.Table<FormTypes>().Where(ct => ct.MachineName == _machineName).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Looks the row up by ID first and then deletes the object that was found.
        /// </summary>
        public async Task<int> DeleteFormType(int _id)
        {
            return await _connection.DeleteAsync(await GetFormTypeByID(_id));
        }

        /// <summary>
        /// Loads the whole table and then runs one lookup and one delete per row, so the number of
        /// database calls grows with the row count.
        /// </summary>
        public async Task DeleteAllFormTypes()
        {
            List<FormTypes> _formTypes = await GetFormTypes();

            foreach (FormTypes _formType in _formTypes)
            {
                await DeleteFormType(_formType.ID);
            }
        }

        public async Task<int> AddFormType(FormTypes _contentType)
        {
            return await _connection.InsertAsync(_contentType);
        }
#endregion

#region Users
        /// <summary>
        /// With no users stored, the result is null.
        /// </summary>
        public async Task<Users> GetFirstUser()
        {
            return await _connection.Table<Users>().FirstOrDefaultAsync();
        }

        public async Task<int> AddUser(Users _user)
        {

            return await _connection.InsertAsync(_user);
        }
        public async Task DeleteUsers()
        {
            // Every row is loaded and deleted one at a time, so each user gets its own log entry.
            // An empty table leaves the Logs table unchanged.
            List<Users> _userList = await _connection.QueryAsync<Users>("SELECT * FROM [Users]");

            if (_userList != null)
            {
                foreach (Users _user in _userList)
                {
                    await _connection.DeleteAsync(_user);
                    await AddLogMessage("The user '" + _user.Username + "' was deleted.");
                }
            }
            
        }
        #endregion

#region Logs
        public async Task<List<Logs>> GetLogs()
        {
            // Sorted by CreatedOn with the newest entry first.
            return await _connection.Table<Logs>().OrderByDescending(log => log.CreatedOn).ToListAsync();
        }
        public async Task<int> AddLogMessage(string _actionMessage)
        {
            try { 
                Logs _log = new Logs();
                // The prefix depends on the global logged user at the moment of writing. For
                // example, with user u1 logged in, "Setting 'x' was added." is stored as "User
                // 'u1' : Setting 'x' was added.", and with nobody logged in it starts with "No
                // User : ".
                if (global.loggedUser != null)
                {
                    _log.ActionMessage = "User '" + global.loggedUser.Username + "' : " + _actionMessage;
                }
                else
                {
                    _log.ActionMessage = "No User : " + _actionMessage;
                }
                
                // The timestamp uses local time rather than UTC, and the unused message column is
                // stored as an empty string rather than null.
                _log.CreatedOn = DateTime.Now;
                _log.ErrorMessage = "";

                return await _connection.InsertAsync(_log);
            }
            catch (Exception ex) { }
            // Reached only when building or inserting the entry throws. A return of 0 therefore
            // means nothing was logged, and the caller gets no exception.
            return 0;
        }
        /// <summary>
        /// Uses the same prefix rule as AddLogMessage. The text goes into ErrorMessage, and
        /// ActionMessage is set to an empty string.
        /// </summary>
        public async Task<int> AddLogError(string _errorMessage)
        {
            // Failures are swallowed and 0 is returned, in the same way as AddLogMessage.
            try
            {
                Logs _log = new Logs();
                if (global.loggedUser != null)
                {
                    _log.ErrorMessage = "User '" + global.loggedUser.Username + "' : " + _errorMessage;
                }
                else
                {
                    _log.ErrorMessage = "No User : " + _errorMessage;
                }

                _log.CreatedOn = DateTime.Now;
                _log.ActionMessage = "";

                return await _connection.InsertAsync(_log);
            }
            catch (Exception ex) { }
            return 0;
        }
        public async Task DeleteLogs()
        {
            // Goes through GetLogs, so rows are deleted from newest to oldest, one call per row.
            List<Logs> _logsList = await GetLogs();

            foreach (Logs _log in _logsList)
            {
                await _connection.DeleteAsync(_log);
            }

        }
#endregion

#region Settings
        public async Task<Settings> GetSetting(string _key)
        {
            // Both sides are upper-cased, so the match ignores case. A lookup for "theme" finds a
            // row saved as "Theme".
            return await _connection.Table<Settings>().Where(s => s.Key.ToUpper() == _key.ToUpper()).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Works as an update-or-insert keyed by case-insensitive Key. A matching row keeps its own
        /// Key spelling and gets only the new Value, so two settings never differ by case alone.
        /// Any exception, including one from the lookup, is discarded without a log entry.
        /// </summary>
        public async Task AddSetting(Settings _setting)
        {

            try
            {
                Settings _savedSetting = await GetSetting(_setting.Key);
                if (_savedSetting != null)
                {
                    _savedSetting.Value = _setting.Value;
                    await _connection.UpdateAsync(_savedSetting);
                    // The log message uses the stored Key spelling, not the one passed in.
                    await AddLogMessage("Setting '" + _savedSetting.Key + "' was updated.");
                }
                else
                {
                    await _connection.InsertAsync(_setting);
                    await AddLogMessage("Setting '" + _setting.Key + "' was added.");
                }

            }
            catch (Exception ex) { }
        }

#endregion

    }
}
