/*
 * Stores one LiteDB record per source file, keyed by root and relative path, with the object's Uid
 * and patient fields. Record buffers records in a locked list and writes them in one bulk insert
 * when the buffer fills or StopRecorder is called; the other methods work on the collection
 * directly. ConnectToDb must succeed before any method that reads or writes the collection, since
 * until then it is null. Dispose closes the file and clears the path, and ConnectToDb calls it
 * before reopening.
 */
using BLCommon;
using DM;
using LiteDB;
using Log;
using Pop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace BL
{
  /// <summary>
  /// One LiteDB record per source file; the record cache is written when it holds cache_size records.
  /// </summary>
  public class DatabaseBL : IDatabaseBL
  {
    public DatabaseBL(IDataFramework _data_framework, int _cache_size)
    {
      mDataFramework = _data_framework;
      mCacheSize = _cache_size;
    }

    /// <summary>
    /// Creates the folder and opens the file in it, shared when _is_server; false when it cannot.
    /// </summary>
    public bool ConnectToDb(string _directory, bool _is_server)
    {
      try
      {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, FileName);
        // Dispose runs only after the folder exists, so a failed CreateDirectory keeps the old
        // connection open.
        Dispose();
        // Shared lets several processes open the file; Direct gives this process sole access.
        mDatabase = new LiteDatabase(new ConnectionString { Filename = path, Connection = _is_server ? ConnectionType.Shared : ConnectionType.Direct });
        mRecords = mDatabase.GetCollection<SourceRecord>("records");
        // Relative is indexed; Root is not.
        mRecords.EnsureIndex(record => record.Relative);
        mPath = path;
        return true;
      }
      catch (Exception e)
      {
        Logger.Error(e);
        return false;
      }
    }

    /// <summary>
    /// Null when not connected.
    /// </summary>
    public string GetFullDbPath()
    {
      return mPath;
    }

    public bool Contains(string _root, string _relative)
    {
      return mRecords.Exists(record => record.Root == _root && record.Relative == _relative);
    }

    public void Record(string _root, string _relative, string _uid, string _modality, string _patient_id, string _patient_name)
    {
      lock (mRecordCache)
      {
        mRecordCache.Add(new SourceRecord { Root = _root, Relative = _relative, Uid = _uid, Modality = _modality, PatientID = _patient_id, PatientName = _patient_name });
        // With a cache size of 3, the third Record call writes all three records and empties the
        // buffer; StopRecorder takes the same lock again, which Monitor allows on the same thread.
        if (mRecordCache.Count >= mCacheSize)
          StopRecorder();
      }
    }

    /// <summary>
    /// Writes the record cache, when it holds any.
    /// </summary>
    public void StopRecorder()
    {
      lock (mRecordCache)
        if (mRecordCache.Count > 0)
        {
          // Clearing only after InsertBulk returns keeps the records buffered if the insert
          // throws.
          mRecords.InsertBulk(mRecordCache);
          mRecordCache.Clear();
        }
    }

    public void ClearRecordCache()
    {
      lock (mRecordCache)
        mRecordCache.Clear();
    }

    public void ResetDb()
    {
      // Buffered records are dropped as well, so none of them reaches the file later.
      mRecords.DeleteAll();
      ClearRecordCache();
    }

    /// <summary>
    /// Deletes the records under the collector's roots whose file it did not collect.
    /// </summary>
    public void ProcessNotExistingFiles(IFilePathCollector _collector, CancellationToken _token)
    {
      foreach (var root in _collector.Roots)
        foreach (var record in mRecords.Find(record => record.Root == root).ToList())
        {
          if (_token.IsCancellationRequested)
            return;
          // A record stays only if the collector holds a FilePath equal in both Root and Relative;
          // FilePath is a struct, so this is field-by-field value equality.
          if (!_collector.Contains(new FilePath(root, record.Relative)))
            mRecords.Delete(record.Id);
        }
    }

    public void UpdateRelativePath(string _root, string _old_relative, string _new_relative)
    {
      // Every matching record is updated, so duplicates of one path all move together.
      foreach (var record in mRecords.Find(record => record.Root == _root && record.Relative == _old_relative).ToList())
      {
        record.Relative = _new_relative;
        mRecords.Update(record);
      }
    }

    public void DeleteSourceObject(string _root, string _relative)
    {
      // The buffer is not touched, so a buffered record for this path is still written later.
      mRecords.DeleteMany(record => record.Root == _root && record.Relative == _relative);
    }

    public IList<SourceRecord> GetRecords()
    {
      // Buffered records that StopRecorder has not yet written are not included.
      return mRecords.FindAll().ToList();
    }

    /// <summary>
    /// The record buffer is kept; only the connection and path are cleared.
    /// </summary>
    public void Dispose()
    {
      mDatabase?.Dispose();
      mDatabase = null;
      mPath = null;
    }

    /// <summary>
    /// The file name inside the folder passed to ConnectToDb.
    /// </summary>
    private const string FileName = "catalogue.db";
    private readonly IDataFramework mDataFramework;
    private readonly int mCacheSize;
    private readonly List<SourceRecord> mRecordCache = new List<SourceRecord>();
    private LiteDatabase mDatabase;
    private ILiteCollection<SourceRecord> mRecords;
    private string mPath;
    private ILogger Logger { get; } = LogManager.GetLogger();
  }
}
