/*
 * Stores and reads call records in the app database, opening a new AppDbContext for each operation
 * so no context or tracked entity outlives a single call. Loading and clearing log a failure and
 * rethrow it. Saving a record logs a failure and swallows it, so a failed save never reaches the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using EvroDor.Data;
using EvroDor.Models;
using Microsoft.EntityFrameworkCore;

namespace EvroDor.Services
{
    public class CallHistoryService
    {
        private readonly LogService _log;

        public CallHistoryService(LogService log)
        {
            _log = log;
        }

        /// <summary>
        /// Sorting by StartTime before Take makes the cap keep the newest rows. With 500 stored
        /// rows and the default limit, the 200 most recent are returned.
        /// </summary>
        public async Task<List<CallRecord>> GetCallsAsync(int limit = 200)
        {
            try
            {
                await using var db = new AppDbContext();
                return await db.CallRecords
                    .OrderByDescending(c => c.StartTime)
                    .Take(limit)
                    .ToListAsync();
            }
            catch (Exception ex)
            {
                _log.Error("Error loading call history", ex);
                throw;
            }
        }

        public async Task AddCallAsync(CallRecord record)
        {
            try
            {
                await using var db = new AppDbContext();
                db.CallRecords.Add(record);
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _log.Error("Error saving call record", ex);
            }
        }

        public async Task ClearHistoryAsync()
        {
            try
            {
                await using var db = new AppDbContext();
                // Passing the DbSet itself marks every stored row for deletion. Nothing is removed
                // until SaveChangesAsync runs.
                db.CallRecords.RemoveRange(db.CallRecords);
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _log.Error("Error clearing call history", ex);
                throw;
            }
        }
    }
}
