/*
 * Reads descriptive facts from a SQL Server database of one application schema over a connection
 * the caller supplies and opens, and turns them into display strings and lists. The raw version
 * text from GetDBVersionFromDatabase is parsed by ParseDatabaseVersion into a major.minor Version.
 * GetQueryForVersion and GetRouteQueryForVersion use that Version to pick a SELECT whose column
 * list exists in that schema, filling missing columns with NULL or constants. The classification
 * readers store their rows in two shared list fields as well as returning counts. Each method that
 * runs a command catches every exception and returns a placeholder such as "Unknown", "0", "" or
 * an empty collection, so callers never see a database error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region DB Version Query Methods
        
        /// <summary>
        /// Builds a DatabaseInfo from the first row of [System]; any other rows are ignored. The
        /// stored DBVersion is the caller's version cut to three characters, so "6.80" becomes
        /// "6.8", and that trimmed text also picks the column list.
        /// </summary>
        private async Task<Models.DatabaseInfo> GetDatabaseInfo(SqlConnection connection, string dbVersion)
        {
            try
            {
                // Normalize version to first 3 chars
                string trimmedDbVersion = dbVersion;
                // Strings of three characters or fewer, including null and empty, pass through
                // unchanged; Substring would throw on them only if the cut were attempted.
                if (!string.IsNullOrEmpty(dbVersion) && dbVersion.Length > 3)
                {
                    trimmedDbVersion = dbVersion.Substring(0, 3);
                }
                
                // The query always aliases the same four result names, so the reader lookups below
                // work whichever version branch was taken.
                string query = GetQueryForVersion(trimmedDbVersion);
                
                using (var command = new SqlCommand(query, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // With no row in [System] the method leaves the using blocks and returns
                        // the same placeholder object used after an error.
                        if (await reader.ReadAsync())
                        {
                            return new Models.DatabaseInfo
                            {
                                CompanyName = reader["Company"] != DBNull.Value ? reader["Company"].ToString().Trim() : "Unknown Company",
                                ApplicationName = reader["ApplicationName"] != DBNull.Value ? reader["ApplicationName"].ToString().Trim() : "Unknown",
                                DBVersion = trimmedDbVersion,
                                DBVersionEnh = reader["DBVersionEnh"] != DBNull.Value ? reader["DBVersionEnh"].ToString().Trim() : string.Empty,
                                SharedPath = reader["SharedPath"] != DBNull.Value ? reader["SharedPath"].ToString().Trim() : string.Empty
                            };
                        }
                    }
                }
            }
            catch (SqlException) { }
            catch (Exception) { }

            // Always return normalized version even on error
            string fallbackVersion = dbVersion;
            // Repeats the three-character cut because the trimmed variable inside the try is out
            // of scope here; the fallback keeps the version even when the query failed.
            if (!string.IsNullOrEmpty(dbVersion) && dbVersion.Length > 3)
            {
                fallbackVersion = dbVersion.Substring(0, 3);
            }
            
            return new Models.DatabaseInfo
            {
                CompanyName = "Unknown Company",
                ApplicationName = "Unknown",
                DBVersion = fallbackVersion,
                DBVersionEnh = "",
                SharedPath = string.Empty
            };
        }
        
        /// <summary>
        /// Chooses among three SELECTs by schema version. For example, "6.8" parses to 6.8 and
        /// reads every real column, "6.5" gets DBVersionEnh as NULL, and "6.2" or "Unknown" (0.0)
        /// also gets ApplicationName as NULL, which GetDatabaseInfo then shows as "Unknown".
        /// </summary>
        private string GetQueryForVersion(string dbVersion)
        {
            var version = ParseDatabaseVersion(dbVersion);
            
            // Define version thresholds
            var version68 = new Version(6, 8);    // Supports AppName and DBVersionEnh
            // Comparisons use System.Version, so 6.10 counts as greater than 6.8, because minor
            // parts compare as integers rather than as decimal fractions.
            var version63 = new Version(6, 3);    // Supports AppName but not DBVersionEnh
            // Versions below 6.3 have neither AppName nor DBVersionEnh
            
            if (version >= version68)
            {
                return @"SELECT 
                            [Company], 
                            [AppName] AS ApplicationName, 
                            [DBVersionEnh], 
                            [SharedPath]
                         FROM [System]";
            }
            else if (version >= version63)
            {
                return @"SELECT 
                            [Company], 
                            [AppName] AS ApplicationName, 
                            NULL AS DBVersionEnh, 
                            [SharedPath]
                         FROM [System]";
            }
            else
            {
                // For versions below 6.3: no AppName, no DBVersionEnh
                return @"SELECT 
                            [Company], 
                            NULL AS ApplicationName, 
                            NULL AS DBVersionEnh, 
                            [SharedPath]
                         FROM [System]";
            }
        }
        
        /// <summary>
        /// Turns free-form version text into a Version holding only major and minor. Non-digit,
        /// non-period characters are dropped first, so "v7.0 SP1" becomes "7.01" and then 7.1; "7"
        /// becomes 7.0. Null, empty, "Unknown" or unparsable text yields 0.0, which sorts below
        /// every threshold and selects the oldest query shapes.
        /// </summary>
        private Version ParseDatabaseVersion(string dbVersion)
        {
            if (string.IsNullOrEmpty(dbVersion) || dbVersion == "Unknown")
                return new Version(0, 0);
            
            try
            {
                // Extract only digits and periods
                var cleanVersion = new string(dbVersion.Where(c => char.IsDigit(c) || c == '.').ToArray());
                
                // Split on periods
                var parts = cleanVersion.Split('.');
                
                // Check if we have at least 2 parts (major.minor)
                if (parts.Length >= 2)
                {
                    // Only the first two parts are read, so "6.8.3" gives 6.8 and the third part
                    // is discarded.
                    if (int.TryParse(parts[0], out int major) &&
                        int.TryParse(parts[1], out int minor))
                    {
                        return new Version(major, minor);
                    }
                }
                // Single number - assume it's major version
                else if (parts.Length == 1 && int.TryParse(parts[0], out int majorOnly))
                {
                    // Text with no periods after cleaning takes this branch; an empty cleaned
                    // string also splits into one empty part, which fails TryParse and falls
                    // through to 0.0.
                    return new Version(majorOnly, 0);
                }
            }
            catch (Exception) { }
            
            return new Version(0, 0);
        }
        
        /// <summary>
        /// ExecuteScalarAsync returns the first column of the first row, so with several non-null
        /// DBVersion rows only the one the server returns first is used. The trimmed text is
        /// returned as stored; callers do any cutting.
        /// </summary>
        private async Task<string> GetDBVersionFromDatabase(SqlConnection connection)
        {
            try
            {
                using (var command = new SqlCommand("SELECT [DBVersion] FROM [System] WHERE [DBVersion] IS NOT NULL", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    
                    if (result != null && result != DBNull.Value)
                    {
                        string dbVersion = result.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(dbVersion))
                        {
                            // Only non-blank text gets here; whitespace-only values trim to empty
                            // and fall through to "Unknown".
                            return dbVersion;
                        }
                    }
                }
            }
            catch (SqlException) { }
            catch (Exception) { }

            // "Unknown" covers no row, a blank value and any error alike; ParseDatabaseVersion
            // maps it to 0.0.
            return "Unknown";
        }
        
        /// <summary>
        /// Returns product version labels for GetProductVersion to render. With blank dbVersion or
        /// any non-blank dbVersionEnh the list comes back empty, and GetProductVersion then uses
        /// its "DBVersion RDBVersionEnh" text or "Unknown".
        /// </summary>
        private List<string> GetPossibleProductVersions(string dbVersion, string dbVersionEnh)
        {
            var result = new List<string>();
            
            // If both are null, return empty list
            if (string.IsNullOrWhiteSpace(dbVersion) && string.IsNullOrWhiteSpace(dbVersionEnh))
                return result;
            
            // Case 1: No DBVersion or has DBVersionEnh - return empty list
            if (string.IsNullOrWhiteSpace(dbVersion) || !string.IsNullOrWhiteSpace(dbVersionEnh))
                return result; // Will fall through to DBVersion R DBVersionEnh logic

            // Case 2: Has DBVersion but no DBVersionEnh - return DBVersion as-is
            if (!string.IsNullOrWhiteSpace(dbVersion) || string.IsNullOrWhiteSpace(dbVersionEnh))
            {
                // Return just the DBVersion as-is since there's no DBVersionEnh to match
                result.Add(dbVersion);
                // A one-item list makes GetProductVersion return the DBVersion text unchanged, so
                // "6.8" with a blank enhancement value yields "6.8".
                return result;
            }

            // Case 3: Both DBVersion and DBVersionEnh exist - search for matches
            string searchEnhVersion = dbVersionEnh.Trim();
            
            // Keys pair a DBVersion with a trimmed DBVersionEnh; each value lists labels newest
            // first, because GetProductVersion prints the first and last entries. For example,
            // ("7.0", "20.0") gives "7.0 R20.1 thru 7.0 R20.0". Lookup is by exact, case-sensitive
            // string equality on both parts.
            var versionMappings = new Dictionary<(string, string), List<string>>
            {
                // Version 7.0
                {("7.0", "23.0"), new List<string>{"7.0 R23.0" } },
                {("7.0", "22.0"), new List<string>{"7.0 R22.0" } },
                {("7.0", "21.0"), new List<string>{"7.0 R21.0" } },
                {("7.0", "20.0"), new List<string>{"7.0 R20.1", "7.0 R20.0" } },
                {("7.0", "19.0"), new List<string>{"7.0 R19.0" } },
                {("7.0", "18.0"), new List<string>{"7.0 R18.0" } },
                {("7.0", "17.0"), new List<string>{"7.0 R17.0" } },
                {("7.0", "16.0"), new List<string>{"7.0 R16.0" } },
                {("7.0", "15.0"), new List<string>{"7.0 R15.0" } },
                {("7.0", "14.0"), new List<string>{"7.0 R14.0" } },
                {("7.0", "13.0"), new List<string>{"7.0 R13.0" } },
                {("7.0", "12.0"), new List<string>{"7.0 R12.0" } },
                {("7.0", "11.0"), new List<string>{"7.0 R11.0" } },
                {("7.0", "10.0"), new List<string>{"7.0 R10.0" } },
                {("7.0", "9.0"), new List<string>{"7.0 R9.1", "7.0 R9.0" } },
                {("7.0", "8.0"), new List<string>{"7.0 R8.1", "7.0 R8.0" } },
                {("7.0", "6.0"), new List<string>{"7.0 R7.1", "7.0 R7.0", "7.0 R6.0" } },
                {("7.0", "4.0"), new List<string>{"7.0 R5.0", "7.0 R4.0" } },
                {("7.0", "2.1"), new List<string>{"7.0 R3.1", "7.0 R3.0", "7.0 R2.1" } },
                {("7.0", "1.4"), new List<string>{"7.0 R1.4" } },
                
                // Version 6.8
                {("6.8", "2.3"), new List<string>{"6.8 R5.4", "6.8 R5.3", "6.8 R5.2", "6.8 R5.1", "6.8 R5.0", "6.8 R4.6", "6.8 R4.5", "6.8 R4.4", "6.8 R4.3", "6.8 R4.2", "6.8 R4.1", "6.8 R4.0", "6.8 R3.5", "6.8 R3.4", "6.8 R3.3", "6.8 R3.2", "6.8 R3.1", "6.8 R3.0", "6.8 R2.4", "6.8 R2.3", "6.8 R2.2", "6.8 R2.1", "6.8 R2.0" } },
                {("6.8", "2.2"), new List<string>{"6.8 R1.1", "6.8 R1.0" } },
            };
            
            // Only the enhancement text is trimmed here, so dbVersion must already match a key
            // exactly, for example "7.0" and not " 7.0".
            var key = (dbVersion, searchEnhVersion);
            if (versionMappings.ContainsKey(key))
            {
                // The mapped labels are copied into result, so the caller cannot change the
                // dictionary's lists through the returned list.
                result.AddRange(versionMappings[key]);
                return result;
            }
            
            // Case 4: No match found - return empty list (will trigger fallback)
            return result;
        }
        
        
        /// <summary>
        /// Formats one display string from the candidate list. One candidate is returned as is;
        /// several become "first thru last"; none leads to the fallback below.
        /// </summary>
        private string GetProductVersion(string dbVersion, string dbVersionEnh)
        {
            var possibleVersions = GetPossibleProductVersions(dbVersion, dbVersionEnh);
            
            if (possibleVersions.Count == 1)
            {
                // Unique version found
                return possibleVersions[0];
            }
            else if (possibleVersions.Count > 1)
            {
                // Multiple possible versions - show as range
                return $"{possibleVersions[0]} thru {possibleVersions[possibleVersions.Count - 1]}";
            }
            else
            {
                // No matches found - fallback to DBVersion R DBVersionEnh format
                if (!string.IsNullOrWhiteSpace(dbVersion) && !string.IsNullOrWhiteSpace(dbVersionEnh))
                {
                    // For example, "7.0" and "20.0" give "7.0 R20.0"; the enhancement text is used
                    // untrimmed.
                    return $"{dbVersion} R{dbVersionEnh}";
                }
                
                // Reached when either input is blank, including when both are null.
                return "Unknown";
            }
        }
        #endregion

        #region DB Info Methods
        /// <summary>
        /// Counts [UserInfo] rows by SIDType and returns "ENT/AD", for example 12 ENT users and 3
        /// AD users give "12/3". The two counts run as separate commands, one after the other, on
        /// the same connection.
        /// </summary>
        private async Task<string> GetLegacyUserCounts(SqlConnection connection)
        {
            try
            {
                int entUserCount = 0;  // ENT (SIDType = 0)
                int adUserCount = 0;   // AD (SIDType = 1)
                // Get ENT user count (SIDType = 0)
                using (var command = new SqlCommand("SELECT COUNT(*) FROM [UserInfo] WHERE SIDType = 0", connection))
                {
                    // COUNT(*) always returns one integer row, so the null and DBNull checks only
                    // guard against an unusual provider result; the count stays 0 in that case.
                    var result = await command.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        entUserCount = Convert.ToInt32(result);
                    }
                }
                
                // Get AD user count (SIDType = 1)
                using (var command = new SqlCommand("SELECT COUNT(*) FROM [UserInfo] WHERE SIDType = 1", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        adUserCount = Convert.ToInt32(result);
                    }
                }
                
                return $"{entUserCount}/{adUserCount}";  // A/B format: ENT/AD
            }
            catch (SqlException) 
            { 
                // A failure in either query discards both counts, so a successful first count is
                // not reported on its own.
                return "0/0";
            }
            catch (Exception) 
            { 
                return "0/0";
            }
        }
        
        /// <summary>
        /// Counts user profiles from [UserProfile] when that table exists, otherwise from
        /// [Mup_UserProfile], otherwise returns "0". The existence checks keep the method from
        /// querying a table that this schema version does not have.
        /// </summary>
        private async Task<string> GetUserProfileCount(SqlConnection connection)
        {
            try
            {
                // Check if UserProfile table exists
                bool hasUserProfile = false;
                // INFORMATION_SCHEMA.TABLES is matched on name only, in any schema the connection
                // can see; more than one match still counts as present.
                using (var checkCommand = new SqlCommand(@"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'UserProfile'", connection))
                {
                    var result = await checkCommand.ExecuteScalarAsync();
                    hasUserProfile = result != null && Convert.ToInt32(result) > 0;
                }
                
                if (hasUserProfile)
                {
                    // COUNT on a column skips NULL UserProfileID values, so the result can be
                    // lower than the table's row count.
                    using (var command = new SqlCommand("SELECT COUNT([UserProfileID]) FROM [UserProfile]", connection))
                    {
                        var result = await command.ExecuteScalarAsync();
                        if (result != null && result != DBNull.Value)
                        {
                            return Convert.ToInt32(result).ToString();
                        }
                    }
                }
                else
                {
                    // Check for Mup_UserProfile (legacy table name)
                    bool hasMupUserProfile = false;
                    using (var checkCommand = new SqlCommand(@"
                        SELECT COUNT(*) 
                        FROM INFORMATION_SCHEMA.TABLES 
                        WHERE TABLE_NAME = 'Mup_UserProfile'", connection))
                    {
                        var result = await checkCommand.ExecuteScalarAsync();
                        hasMupUserProfile = result != null && Convert.ToInt32(result) > 0;
                    }
                    
                    if (hasMupUserProfile)
                    {
                        using (var command = new SqlCommand("SELECT COUNT([UserProfileID]) FROM [Mup_UserProfile]", connection))
                        {
                            var result = await command.ExecuteScalarAsync();
                            if (result != null && result != DBNull.Value)
                            {
                                return Convert.ToInt32(result).ToString();
                            }
                        }
                    }
                }
                
                // Reached when neither table exists or a count result is null.
                return "0";
            }
            catch (SqlException)
            {
                return "0";
            }
            catch (Exception)
            {
                return "0";
            }
        }
        
        /// <summary>
        /// Returns the [Document] row count as text with digit grouping. Convert.ToInt64 accepts
        /// the int that COUNT(*) returns and would also hold larger values.
        /// </summary>
        private async Task<string> GetDocumentCount(SqlConnection connection)
        {
            try
            {
                using (var command = new SqlCommand("SELECT COUNT(*) FROM [Document]", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        // "N0" uses the current culture's group separator and no decimals, so
                        // 1234567 becomes "1,234,567" under en-US but uses other separators
                        // elsewhere.
                        return Convert.ToInt64(result).ToString("N0"); // Format with commas
                    }
                }
                return "0";
            }
            catch (SqlException)
            {
                return "0";
            }
            catch (Exception)
            {
                return "0";
            }
        }
        
        /// <summary>
        /// MIN over an empty [Document] table returns NULL, which arrives as DBNull and yields an
        /// empty string rather than a date.
        /// </summary>
        private async Task<string> GetOldestDocumentDate(SqlConnection connection)
        {
            try
            {
                using (var command = new SqlCommand("SELECT MIN([CreateDate]) FROM [Document]", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        // The "/" in the custom format is the culture's date separator, so 15
                        // March 2019 prints as "03/2019" under en-US and with another separator in
                        // other cultures.
                        return Convert.ToDateTime(result).ToString("MM/yyyy"); // Format: 12/2024
                    }
                }
                return "";
            }
            catch (SqlException)
            {
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
        
        /// <summary>
        /// Mirrors GetOldestDocumentDate with MAX, so an empty table or an error also gives an
        /// empty string here.
        /// </summary>
        private async Task<string> GetNewestDocumentDate(SqlConnection connection)
        {
            try
            {
                using (var command = new SqlCommand("SELECT MAX([CreateDate]) FROM [Document]", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        return Convert.ToDateTime(result).ToString("MM/yyyy"); // Format: 12/2024
                    }
                }
                return "";
            }
            catch (SqlException)
            {
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion

        #region Document Classification Methods

        /// <summary>
        /// Reads every [DocClass] row whose ArchAddr is NULL, stores (TypeId, trimmed ClassName)
        /// pairs in the shared _activeClassifications field, and returns the total and how many
        /// names appear in _knownActiveClassNames.
        /// </summary>
        private async Task<(int activeCount, int recognizedCount)> GetActiveClassificationData(SqlConnection connection)
        {
            try
            {
                // The field is replaced before reading, so it holds only rows from this call; rows
                // already added are discarded if an error occurs later.
                _activeClassifications = new List<(int, string)>();
                int recognizedCount = 0;
                
                using (var command = new SqlCommand("SELECT [TypeId], [ClassName] FROM [DocClass] WHERE [ArchAddr] IS NULL", connection))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // GetInt32 throws on a NULL or non-int TypeId; that lands in the catch
                            // and resets the list to empty.
                            int typeId = reader.GetInt32(0);
                            // A NULL name becomes an empty string and is checked against the known
                            // names like any other value, after trimming.
                            string className = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
                            
                            _activeClassifications.Add((typeId, className));
                            
                            // Check if recognized
                            if (_knownActiveClassNames.Contains(className))
                            {
                                recognizedCount++;
                            }
                        }
                    }
                }
                
                // The total counts every row, including duplicates, so for example 5 rows with 3
                // known names return (5, 3).
                return (_activeClassifications.Count, recognizedCount);
            }
            catch (SqlException)
            {
                // On failure the field is left as a new empty list, never null, so code reading it
                // after this call can iterate it.
                _activeClassifications = new List<(int, string)>();
                return (0, 0);
            }
            catch (Exception)
            {
                _activeClassifications = new List<(int, string)>();
                return (0, 0);
            }
        }
        
        /// <summary>
        /// Same steps as GetActiveClassificationData for rows with a non-NULL ArchAddr, filling
        /// _archiveClassifications and checking names against _knownArchiveClassNames; the two
        /// methods together split [DocClass] by whether ArchAddr is set.
        /// </summary>
        private async Task<(int archiveCount, int recognizedCount)> GetArchiveClassificationData(SqlConnection connection)
        {
            try
            {
                _archiveClassifications = new List<(int, string)>();
                int recognizedCount = 0;
                
                // "NOT [ArchAddr] IS NULL" is equivalent to "IS NOT NULL" in SQL Server.
                using (var command = new SqlCommand("SELECT [TypeId], [ClassName] FROM [DocClass] WHERE NOT [ArchAddr] IS NULL", connection))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            int typeId = reader.GetInt32(0);
                            string className = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
                            
                            _archiveClassifications.Add((typeId, className));
                            
                            // Check if recognized
                            if (_knownArchiveClassNames.Contains(className))
                            {
                                recognizedCount++;
                            }
                        }
                    }
                }
                
                return (_archiveClassifications.Count, recognizedCount);
            }
            catch (SqlException)
            {
                // As in the active version, the field is reset to an empty list so no partial list
                // remains after an error.
                _archiveClassifications = new List<(int, string)>();
                return (0, 0);
            }
            catch (Exception)
            {
                _archiveClassifications = new List<(int, string)>();
                return (0, 0);
            }
        }
        #endregion




        #region Complexity Calculation Methods

        /// <summary>
        /// Sums, per TypeID, the number of destinations listed in NextStop across all of its
        /// [Route] rows. For example, rows "2,3" and "5, ,7" for one TypeID score 2 + 2 = 4.
        /// TypeIDs with no Route rows are absent from the result rather than mapped to 0.
        /// </summary>
        private async Task<Dictionary<int, int>> CalculateComplexityScores(SqlConnection connection, List<int> typeIds)
        {
            var complexityScores = new Dictionary<int, int>();

            // A null or empty list returns before building SQL, because "IN ()" would not be
            // valid.
            if (typeIds == null || typeIds.Count == 0)
                return complexityScores;

            try
            {
                // Build query to get all Route steps for specified TypeIDs
                string typeIdList = string.Join(",", typeIds);
                // The IN list is built from the integer values joined with commas, for example 3,
                // 7 and 9 give "IN (3,7,9)"; a repeated id does not change the rows returned.
                string query = $@"
                    SELECT 
                        [TypeID],
                        [NextStop]
                    FROM [Route]
                    WHERE [TypeID] IN ({typeIdList})";
                
                using (var command = new SqlCommand(query, connection))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // GetInt32 needs TypeID to come back as int; other column types throw
                            // and end reading early.
                            int typeId = reader.GetInt32(0);
                            string nextStop = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            
                            // Count comma-separated items in NextStop
                            int itemCount = CountNextStopItems(nextStop);
                            
                            // Add to TypeID total
                            if (complexityScores.ContainsKey(typeId))
                            {
                                complexityScores[typeId] += itemCount;
                            }
                            else
                            {
                                complexityScores[typeId] = itemCount;
                            }
                        }
                    }
                }
                
                return complexityScores;
            }
            catch (SqlException)
            {
                // The same dictionary object is returned on error, so it holds whatever totals
                // were added before the failure.
                return complexityScores;
            }
            catch (Exception)
            {
                return complexityScores;
            }
        }

        /// <summary>
        /// Counts non-blank, comma-separated entries, so "1,,2 " gives 2 and null or whitespace
        /// gives 0. Entries are not checked to be numbers or to be unique.
        /// </summary>
        private int CountNextStopItems(string nextStop)
        {
            if (string.IsNullOrWhiteSpace(nextStop))
                return 0;

            // Split by comma and count non-empty items
            var items = nextStop.Split(',')
                               .Select(item => item.Trim())
                               .Where(item => !string.IsNullOrWhiteSpace(item))
                               .ToList();

            // ToList only feeds Count here; Count() on the query would give the same number.
            return items.Count;
        }

        #endregion

        #region Workflow Analysis Methods

        /// <summary>
        /// Loads the route steps of one TypeID, ordered by RouteNum, behind a synthetic
        /// "Pre-Workflow" step at index 0. That first step's NextStop lists the RouteNum of every
        /// step flagged as a new stop, so it links to each entry point. For example, flagged steps
        /// 1 and 4 give "1,4".
        /// </summary>
        private async Task<List<WFDiagram.WorkflowStep>> GetWorkflowStepsForClassification(SqlConnection connection, int typeId, string dbVersion)
        {
            try
            {
                // Get version-specific query
                string routeQuery = GetRouteQueryForVersion(dbVersion);

                // The pre-workflow step uses RouteNum 0, and its StartX, StartY, SizeX and SizeY
                // are fixed layout values.
                List<WFDiagram.WorkflowStep> workflowSteps = new List<WFDiagram.WorkflowStep>();
                
                // Add a pre-workflow element at the beginning
                workflowSteps.Add(new WFDiagram.WorkflowStep
                {
                    NewStop = true,
                    RouteNum = 0,
                    StepName = "Pre-Workflow",
                    TypeID = typeId,
                    NextStop = "",  // Will be set after getting database results
                    Icon = "pre-workflow",
                    StartX = 4000,
                    StartY = 200,
                    SizeX = 1100,
                    SizeY = 1100
                });
                
                // Collect pre-workflow destinations
                List<int> preworkflowDest = new List<int>();
                
                // TypeID is bound as a parameter, so the same query text is used for every
                // classification.
                using (var command = new SqlCommand(routeQuery, connection))
                {
                    // Use parameterized query for proper filtering
                    command.Parameters.AddWithValue("@TypeID", typeId);
                    
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Columns are read by position, so every query from
                            // GetRouteQueryForVersion must keep these fifteen columns in this
                            // exact order; a reordered SELECT would fill the wrong properties or
                            // throw on a type mismatch.
                            var step = new WFDiagram.WorkflowStep
                            {
                                Conditional = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                CondExpr = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                CondFail = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                                Form = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                Icon = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                StepName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                Migrate = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                                NewStop = !reader.IsDBNull(7) && reader.GetInt32(7) == -1,
                                NextStop = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                                RouteNum = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                                SizeX = reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
                                SizeY = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                                StartX = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                                StartY = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                                TypeID = reader.IsDBNull(14) ? 0 : reader.GetInt32(14)
                            };
                            
                            // If this is a new stop (NewStop = -1), 
                            // add it to pre-workflow's destinations
                            if (step.NewStop)
                            {
                                // Destinations are gathered in RouteNum order because the query
                                // sorts ascending.
                                preworkflowDest.Add(step.RouteNum);
                            }
                            
                            // Each row is added after the check, so flagged steps appear both as
                            // ordinary steps and in the pre-workflow NextStop.
                            workflowSteps.Add(step);
                        }
                    }
                }
                
                // After getting all steps, update pre-workflow's NextStop
                workflowSteps[0].NextStop = string.Join(",", preworkflowDest);
                
                // With no Route rows the list still holds the pre-workflow step, with an empty
                // NextStop.
                return workflowSteps;
            }
            catch (Exception)
            {
                // The catch returns an empty list with no pre-workflow step, which callers can
                // tell apart from a classification that has no steps.
                return new List<WFDiagram.WorkflowStep>();
            }
        }
        
        /// <summary>
        /// Chooses the Route SELECT by schema version: 6.6 and above read Icon, 6.5 substitutes
        /// 'Default' for Icon, and older or unparsable versions (0.0) also substitute 0 for
        /// CondFail. All three share column order, filter and sort.
        /// </summary>
        private string GetRouteQueryForVersion(string dbVersion)
        {
            // Parse version for comparison
            var version = ParseDatabaseVersion(dbVersion);
            
            // Version thresholds
            var version66 = new Version(6, 6);  // Has Icon field
            // Because ParseDatabaseVersion keeps only major and minor, "6.5.9" still selects the
            // 6.5 branch.
            var version65 = new Version(6, 5);  // Has CondFail but no Icon
            
            if (version >= version66)
            {
                // The @TypeID placeholder must match the parameter name that
                // GetWorkflowStepsForClassification binds.
                return @"
                    SELECT [Conditional], [CondExpr], [CondFail], [Form], [Icon], [StepName], 
                           [Migrate], [NewStop], [NextStop], [RouteNum], [SizeX], [SizeY], 
                           [StartX], [StartY], [TypeID] 
                    FROM [Route] 
                    WHERE TypeId = @TypeID  
                    ORDER BY [RouteNum] ASC";
            }
            else if (version >= version65)
            {
                // The constant 'Default' is a string column, so reader.GetString(4) still succeeds
                // for this branch.
                return @"
                    SELECT [Conditional], [CondExpr], [CondFail], [Form], 'Default' as [Icon], [StepName], 
                           [Migrate], [NewStop], [NextStop], [RouteNum], [SizeX], [SizeY], 
                           [StartX], [StartY], [TypeID] 
                    FROM [Route] 
                    WHERE TypeId = @TypeID  
                    ORDER BY [RouteNum] ASC";
            }
            else
            {
                // The literal 0 arrives as an int, so reader.GetInt32(2) reads it without a
                // conversion error.
                return @"
                    SELECT [Conditional], [CondExpr], 0 as [CondFail], [Form], 'Default' as [Icon], [StepName], 
                           [Migrate], [NewStop], [NextStop], [RouteNum], [SizeX], [SizeY], 
                           [StartX], [StartY], [TypeID] 
                    FROM [Route] 
                    WHERE TypeId = @TypeID  
                    ORDER BY [RouteNum] ASC";
            }
        }
        #endregion
    }
}
