/*
 * Keeps an ObjectCache in a SQLite database file, one row per entry keyed by key and region,
 * holding the value plus tick counts for when it was added and when it expires. The public cache
 * members call private helpers (GetDb, SetDb, RemoveDb, FlushDb, GetDbKeys) that all share one
 * lazily opened connection from CreateSqliteContext. Expiration is applied only when an entry is
 * read: Get deletes a row whose absolute time has passed, and for a sliding entry it rewrites the
 * row with a later absolute time. A null region is stored and queried as the empty string, so it
 * is the same region as "". Dispose closes the shared connection, and the next call opens it
 * again.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Runtime.Caching
{
  /// <summary>
  /// Two instances given the same file path read and write the same rows, since all state except
  /// the connection and settings lives in that file.
  /// </summary>
  public class SqliteCache : ObjectCache, IDisposable
  {
    /// <summary>
    /// Class to bind the serialized type to when deserializing. The default
    /// serialization binder uses the version number recorded in the stream.
    /// This binds the type to the assembly that contains this class instead.
    /// </summary>
    private class LocalCacheBinder : SerializationBinder
    {
      /// <summary>
      /// Ignores the assembly recorded in the stream and resolves the type name against the
      /// assembly that defines this class; Type.GetType returns null when the type is not found
      /// there.
      /// </summary>
      public override Type BindToType( string assemblyName, string typeName )
      {
        Type retVal = null;

        String execAssembly = Assembly.GetAssembly( typeof( SqliteCache.LocalCacheBinder ) ).FullName;
        assemblyName = execAssembly;

        retVal = Type.GetType( string.Format( "{0}, {1}", typeName, assemblyName ) );
        return retVal;
      }
    }

    /// <summary>
    /// The binder to use when deserializing.
    /// </summary>
    SerializationBinder _binder;

    /// <summary>
    /// Set only by the path constructor; the other constructors leave it empty.
    /// </summary>
    private string _name = "";
    /// <summary>
    /// Region used by the indexer for both reads and writes.
    /// </summary>
    public string DefaultRegion { get; set; }
    /// <summary>
    /// Policy the indexer setter gives to every entry it writes.
    /// </summary>
    public CacheItemPolicy DefaultPolicy { get; set; }
    public TimeSpan AccessTimeout { get; set; }
    /// <summary>
    /// Static, so the counter is shared by all instances in the process and each path-constructed
    /// cache gets the next number.
    /// </summary>
    private static int _nameCounter = 1;

    /// <summary>
    /// Starts with an empty handler, so raising the event needs no null check.
    /// </summary>
    public event EventHandler<SqliteCacheEventArgs> MaxCacheSizeReached = delegate { };

    public string CacheFile { get; set; }
    /// <summary>
    /// Path.GetDirectoryName gives an empty string for a bare file name, in which case
    /// CreateSqliteContext creates no directory.
    /// </summary>
    public string CacheDir
    {
      get
      {
        return Path.GetDirectoryName( CacheFile );
      }
    }


    /// <summary>
    /// Does nothing when the file is absent. The connection is closed before the delete so the file
    /// is not held open, and CreateCache then reopens a new empty file through ExecCMD.
    /// </summary>
    public void ResetCache()
    {
      if( File.Exists( CacheFile ) )
      {
        if( _connection != null )
          _connection.Close();
        _connection = null;

        File.Delete( CacheFile );
        CreateCache();
      }
    }
    private bool CacheExists()
    {
      return File.Exists( CacheFile );
    }
    private void CreateCache()
    {
      // Times are stored as tick counts, and CacheRegion holds "" for the default region.
      ExecCMD( "CREATE TABLE CACHE (ID integer PRIMARY KEY, [CacheKey] text, CacheValue text, CacheRegion text, ItemAdded long, SlidingExpiration long, AbsoluteExpiration long)" );
    }
    private SQLiteConnection _connection = null;
    /// <summary>
    /// Opens the single shared connection on first use and returns it afterwards. _connection is
    /// assigned before any ExecCMD call, because ExecCMD calls back into this method and would
    /// otherwise recurse.
    /// </summary>
    private SQLiteConnection CreateSqliteContext()
    {
      if( _connection == null )
      {
        // Checked before Open, because opening creates the file and it would then always exist.
        bool setUp = !CacheExists();
        if( !string.IsNullOrEmpty( CacheDir ) )
          Directory.CreateDirectory( CacheDir );

        var connectionString = new SQLiteConnectionStringBuilder
        {
          DataSource = CacheFile,
          JournalMode = SQLiteJournalModeEnum.Wal,
          SyncMode = SynchronizationModes.Normal
        };
        _connection = new SQLiteConnection( connectionString.ToString(), true );
        _connection.Open();
        // When the integrity check fails, the file is deleted and the same connection reopened on
        // a new empty file, which then needs the table.
        if( !( ExecCMD( "PRAGMA quick_check" ) ) )
        {
          _connection.Close();
          File.Delete( CacheFile );
          _connection.Open();
          setUp = true;
        }
        // Matches the key-and-region filter used by GetDb and RemoveDb. When the index already
        // exists the statement fails and ExecCMD only logs a warning.
        ExecCMD( "CREATE INDEX idx1 ON CACHE(CacheKey, CacheRegion)" );

        if( setUp ) CreateCache();
      }
      return _connection;
    }

    /// <summary>
    /// Reads the row first through GetDb and deletes only when one is found; the delete removes
    /// every row with that key and region. The result is always null.
    /// </summary>
    private object RemoveDb(string key, string regionName = null)
    {
      SqliteCachePayload payload = GetDb( key, regionName );
      if( payload != null )
      {
        SQLiteConnection sqlContext = CreateSqliteContext();
        using( SQLiteCommand command = sqlContext.CreateCommand() )
        {
          command.CommandText = "DELETE FROM  CACHE WHERE CacheKey = @CacheKey AND CacheRegion = @CacheRegion";
          command.Parameters.AddWithValue( "@CacheKey", key );
          command.Parameters.AddWithValue( "@CacheRegion", ( regionName ?? "" ) );
          command.ExecuteNonQuery();
        }
      }
      return null;
    }

    /// <summary>
    /// Deletes only rows of the given region whose ItemAdded is earlier than minDate. ItemAdded
    /// holds DateTime.Now ticks from SetDb, so minDate is compared as local time.
    /// </summary>
    private object FlushDb( DateTime minDate, string regionName = null )
    {
      SQLiteConnection sqlContext = CreateSqliteContext();

      using( SQLiteCommand command = sqlContext.CreateCommand() )
      {
        command.CommandText = "DELETE FROM CACHE WHERE ItemAdded < @MinDate AND CacheRegion = @CacheRegion";
        command.Parameters.AddWithValue( "@MinDate", minDate.Ticks );
        command.Parameters.AddWithValue( "@CacheRegion", ( regionName ?? "" ) );
        command.ExecuteNonQuery();
      }

      return null;
    }

    /// <summary>
    /// Returns false after tracing the message for any exception, including failure to open the
    /// connection, so callers see only the boolean.
    /// </summary>
    public bool ExecCMD( string cmd )
    {
      try
      {
        SQLiteConnection sqlContext = CreateSqliteContext();

        using( IDbCommand command = sqlContext.CreateCommand() )
        {
          command.CommandText = cmd;
          command.ExecuteNonQuery();
        }
        return true;
      }
      catch( Exception e )
      {
        Trace.TraceWarning( e.Message );
        return false;
      }
    }


    /// <summary>
    /// Returns null when no row matches; when several match, only the first is used. The policy is
    /// rebuilt from the stored ticks rather than deserialized.
    /// </summary>
    private SqliteCachePayload GetDb( string key, string regionName = null )
    {
      SQLiteConnection sqlContext = CreateSqliteContext();

      // +CacheValue has no declared type, so a value SetDb stored as a blob comes back as its
      // bytes, not as text.
      string sql = "SELECT *, +CacheValue AS StoredValue FROM CACHE WHERE CacheKey = @CacheKey AND CacheRegion = @CacheRegion";

      using( var sda = new SQLiteDataAdapter( sql, sqlContext ) )
      {
        sda.SelectCommand.Parameters.AddWithValue( "@CacheKey", key );
        sda.SelectCommand.Parameters.AddWithValue( "@CacheRegion", ( regionName ?? "" ) );
        DataTable dataTable = new DataTable();
        sda.Fill( dataTable );
        if( dataTable.Rows.Count == 0 )
          return null;

        // Bytes are an object SetDb serialized.
        object value = dataTable.Rows[0]["StoredValue"];
        if( value is byte[] bytes )
          value = new BinaryFormatter { Binder = _binder }.Deserialize( new MemoryStream( bytes ) );
        SqliteCachePayload payload = new SqliteCachePayload( value );
        CacheItemPolicy policy = new CacheItemPolicy();
        payload.Policy = new SerializableCacheItemPolicy( policy );
        // This is assigned before AbsoluteExpiration. A positive sliding span makes the setter
        // replace the absolute time with now plus the span, so the stored time is set afterwards.
        payload.Policy.SlidingExpiration = new TimeSpan( (long) dataTable.Rows[0]["SlidingExpiration"] );
        // The row keeps only ticks, so the offset is rebuilt as zero. AbsoluteExpiration is
        // written as DateTimeOffset.UtcTicks in SetDb.
        payload.Policy.AbsoluteExpiration = new DateTimeOffset( (long) dataTable.Rows[0]["AbsoluteExpiration"], new TimeSpan() );
        return payload;
      }
    }

    /// <summary>
    /// Returns an empty list when the region has no rows; expired rows are listed too because no
    /// time is checked. A NULL key comes back as null through the as cast.
    /// </summary>
    private List<string> GetDbKeys( string regionName = null )
    {
      SQLiteConnection sqlContext = CreateSqliteContext();

      string sql = "SELECT [CacheKey] FROM CACHE WHERE CacheRegion = @CacheRegion";

      using( var sda = new SQLiteDataAdapter( sql, sqlContext ) )
      {
        sda.SelectCommand.Parameters.AddWithValue( "@CacheRegion", ( regionName ?? "" ) );
        DataTable dataTable = new DataTable();
        sda.Fill( dataTable );
        var result = new List<string>();
        if( dataTable.Rows.Count == 0 )
          return result;

        foreach( DataRow row in dataTable.Rows )
          result.Add( row[0] as string );
        return result;
      }
    }

    /// <summary>
    /// Contains performs a full read of the row to choose between UPDATE and INSERT.
    /// </summary>
    private void SetDb(string key, SqliteCachePayload payload, string regionName = null )
    {
      SQLiteConnection sqlContext = CreateSqliteContext();

      string sql = null;

      // The UPDATE binds its parameters by name, while the INSERT uses positional markers that
      // take the parameters in the order they are added below, which matches its column list.
      if( Contains( key, regionName ) )
        sql = string.Format( "UPDATE Cache SET CacheValue = :CacheValue, ItemAdded = :ItemAdded, SlidingExpiration = :SlidingExpiration, AbsoluteExpiration = :AbsoluteExpiration WHERE CacheKey = :CacheKey AND CacheRegion = :CacheRegion" );
      else
        sql = string.Format( "INSERT INTO Cache (CacheKey, CacheValue, CacheRegion, ItemAdded, SlidingExpiration, AbsoluteExpiration) VALUES (?, ?, ?, ?, ?, ?)" );

      // A string is stored as text and any other object as its serialized bytes, which GetDb turns
      // back into the object.
      object value = payload.Payload;
      if( value != null && !( value is string ) )
      {
        var stream = new MemoryStream();
        new BinaryFormatter().Serialize( stream, value );
        value = stream.ToArray();
      }

      // A single command runs inside the transaction; if it throws, the transaction is disposed
      // without Commit and nothing is written.
      using( var transaction = sqlContext.BeginTransaction() )
      {
        using( var command = new SQLiteCommand( sql, sqlContext, transaction ) )
        {
          var param = new SQLiteParameter( "CacheKey", DbType.String ); param.Value = key;
          var param2 = new SQLiteParameter( "CacheValue", value is byte[] ? DbType.Binary : DbType.String ); param2.Value = value;
          var param3 = new SQLiteParameter( "CacheRegion", DbType.String ); param3.Value = ( regionName ?? "" );
          // Refreshed on every write, including sliding renewals from Get, so FlushDb treats a
          // renewed entry as newly added.
          var param4 = new SQLiteParameter( "ItemAdded", DbType.Int64 ); param4.Value = DateTime.Now.Ticks;
          var param5 = new SQLiteParameter( "SlidingExpiration", DbType.Int64 ); param5.Value = payload.Policy.SlidingExpiration.Ticks;
          // Stored as UTC ticks; GetDb rebuilds it with a zero offset, which names the same
          // instant.
          var param6 = new SQLiteParameter( "AbsoluteExpiration", DbType.Int64 ); param6.Value = payload.Policy.AbsoluteExpiration.UtcTicks;

          command.Parameters.Add( param );
          command.Parameters.Add( param2 );
          command.Parameters.Add( param3 );
          command.Parameters.Add( param4 );
          command.Parameters.Add( param5 );
          command.Parameters.Add( param6 );

          command.ExecuteNonQuery();
        }

        transaction.Commit();
      }

    }

    public SqliteCache( string cachePath )
    {
      // Gives names such as "SqliteCache_1", then "SqliteCache_2" for the next instance. No file
      // is opened until the first cache call.
      _name = "SqliteCache_" + _nameCounter;
      _nameCounter++;
      _binder = new SqliteCacheBinder();
      DefaultRegion = null;
      DefaultPolicy = new CacheItemPolicy();
      AccessTimeout = new TimeSpan();
      CacheFile = cachePath;
    }

    public SqliteCache( SerializationBinder binder )
    {
      // Only the binder is set; CacheFile, DefaultPolicy and the name keep their initial values.
      _binder = binder;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SqliteCache"/> class.
    /// </summary>
    /// <param name="cacheFile">The path of the cache database file.</param>
    /// <param name="binder">The binder to use when deserializing.</param>
    public SqliteCache( string cacheFile, SerializationBinder binder )
    {
      // The name stays empty and the shared counter is not advanced.
      DefaultPolicy = new CacheItemPolicy();
      CacheFile = cacheFile;
      _binder = binder;
    }

    public void Flush( string regionName = null )
    {
      // Uses the current local time, so every row of that region written before this call is
      // deleted.
      Flush( DateTime.Now, regionName );
    }

    public void Flush( DateTime minDate, string regionName = null )
    {
      FlushDb( minDate, regionName );
    }

    /// <summary>
    /// Returns a new default policy when the key is missing. If copying a value throws, the
    /// defaults are kept and the exception is dropped.
    /// </summary>
    public CacheItemPolicy GetPolicy( string key, string regionName = null )
    {
      CacheItemPolicy policy = new CacheItemPolicy();
      SqliteCachePayload payload = GetDb( key, regionName );
      if( payload != null )
      {
        try
        {
          policy.SlidingExpiration = payload.Policy.SlidingExpiration;
          policy.AbsoluteExpiration = payload.Policy.AbsoluteExpiration;
        }
        catch( Exception )
        {
        }
      }
      return policy;
    }

    public string[] GetKeys( string regionName = null )
    {
      string regionStr = "";
      // A null or empty region both mean the default region "".
      if( !( string.IsNullOrEmpty( regionName ) ) )
        regionStr = regionName;

      return GetDbKeys( regionStr ).ToArray();
    }


    /// <summary>
    /// Get already deletes an expired row and renews a sliding one before the existence test here.
    /// </summary>
    public override object AddOrGetExisting( string key, object value, CacheItemPolicy policy, string regionName = null )
    {
      // An entry that exists and has not expired is kept and its value returned; otherwise the new
      // value is stored and null is returned.
      object oldValue = Get( key, regionName );
      SerializableCacheItemPolicy sPolicy = new SerializableCacheItemPolicy( policy );
      SqliteCachePayload newPayload = new SqliteCachePayload( value, sPolicy );
      if( oldValue == null )
        SetDb( key, newPayload, regionName );
      return oldValue;
    }


    /// <summary>
    /// Returns a CacheItem only when an entry was already present; otherwise the new value is
    /// stored and null returned.
    /// </summary>
    public override CacheItem AddOrGetExisting( CacheItem value, CacheItemPolicy policy )
    {
      // The item is written only when no value exists; the result is then null.
      var existing = AddOrGetExisting( value.Key, value.Value, policy, value.RegionName );
      CacheItem result = null;
      if( existing != null )
      {
        result = new CacheItem( value.Key )
        {
          Value = existing,
          RegionName = value.RegionName
        };
      }
      return result;
    }

    public override object AddOrGetExisting( string key, object value, DateTimeOffset absoluteExpiration, string regionName = null )
    {
      // The new policy has no sliding span, so the entry expires only at the given time.
      var policy = new CacheItemPolicy();
      policy.AbsoluteExpiration = absoluteExpiration;

      return AddOrGetExisting( key, value, policy, regionName );
    }

    //This operation is expensive and should be used sparingly!
    public override bool Contains( string key, string regionName = null )
    {
      // Does not check expiration, so an entry past its time still counts as present until a Get
      // removes it.
      return GetDb( key, regionName ) != null;
    }


    public override CacheEntryChangeMonitor CreateCacheEntryChangeMonitor( IEnumerable<string> keys, string regionName = null )
    {
      // Change monitors are not supported; callers receive NotSupportedException.
      throw new NotSupportedException();
    }

    public override DefaultCacheCapabilities DefaultCacheCapabilities
    {
      get
      {
        // Change monitors are not included among the reported capabilities.
        return DefaultCacheCapabilities.AbsoluteExpirations | DefaultCacheCapabilities.SlidingExpirations | DefaultCacheCapabilities.CacheRegions;
      }
    }

    public override object Get( string key, string regionName = null )
    {
      SqliteCachePayload payload = GetDb( key, regionName );
      if( payload != null )
      {
        // DateTime.Now is converted to a DateTimeOffset with the local offset, so the two instants
        // compare correctly against the UTC time restored by GetDb.
        if( payload.Policy.AbsoluteExpiration < DateTime.Now )
        {
          payload.Payload = null;
          try
          {
            // A failed removal is ignored; the caller still gets null.
            RemoveDb( key, regionName );
          }
          catch( Exception )
          {
          }
        }
        else
        {
          // Example: with a 10-minute sliding span, a read at 12:00 sets the absolute time to
          // 12:10 and writes the row again, so each read pushes expiry ten minutes past that read.
          if( payload.Policy.SlidingExpiration > new TimeSpan() )
          {
            payload.Policy.AbsoluteExpiration = DateTime.Now.Add( payload.Policy.SlidingExpiration );
            SetDb( key, payload, regionName );
          }
        }
      }
      else
      {
        // RemoveDb reads again and finds nothing, so this deletes no row; the method then returns
        // null.
        RemoveDb( key, regionName );
        payload = new SqliteCachePayload( null );
      }

      return payload.Payload;
    }

    /// <summary>
    /// Always returns a CacheItem; for a missing or expired key its Value is null.
    /// </summary>
    public override CacheItem GetCacheItem( string key, string regionName = null )
    {
      object value = Get( key, regionName );
      CacheItem result = new CacheItem( key );
      result.Value = value;
      result.RegionName = regionName;
      return result;
    }


    //This is an expensive operation -- use with extreme caution!
    public override long GetCount( string regionName = null )
    {
      // The count includes expired rows that no Get has removed yet.
      if( regionName == null )
        regionName = "";
      return GetDbKeys( regionName ).Count;
    }

    /// <summary>
    /// Builds the whole list before returning it. Each value goes through Get, so expired entries
    /// appear with a null value and are deleted, and sliding entries are renewed.
    /// </summary>
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator( string regionName = null )
    {
      var results = new List<KeyValuePair<string, object>>();
      foreach( var key in GetDbKeys( regionName ) )
        results.Add( new KeyValuePair<string, object>( key, Get( key, regionName ) ) );

      return results.GetEnumerator();
    }

    protected override IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
      return GetEnumerator( null );
    }


    /// <summary>
    /// Keys not found map to null; a key listed twice keeps one entry.
    /// </summary>
    public override IDictionary<string, object> GetValues( IEnumerable<string> keys, string regionName = null )
    {
      var result = new Dictionary<string, object>();
      foreach( string key in keys )
      {
        result[key] = Get( key, regionName );
      }
      return result;
    }


    public override string Name
    {
      get
      {
        return _name;
      }
    }


    //Returns the removed items value
    public override object Remove( string key, string regionName = null )
    {
      object result = null;
      // Contains, Get and RemoveDb each read the row. When the entry has expired, Get already
      // deletes it and the result is null.
      if( Contains( key, regionName ) )
      {
        result = Get( key, regionName );
        RemoveDb( key, regionName );
      }
      return result;
    }

    public override void Set( string key, object value, CacheItemPolicy policy, string regionName = null )
    {
      // Writes whether or not the key exists; Add and AddOrGetExisting keep an existing entry.
      SetDb( key, new SqliteCachePayload( value, new SerializableCacheItemPolicy( policy ) ), regionName );
    }
    public override void Set( CacheItem item, CacheItemPolicy policy )
    {
      Set( item.Key, item.Value, policy, item.RegionName );
    }
    public override void Set( string key, object value, DateTimeOffset absoluteExpiration, string regionName = null )
    {
      // The policy has no sliding span, so only the given absolute time applies.
      Set( key, value, new CacheItemPolicy { AbsoluteExpiration = absoluteExpiration }, regionName );
    }

    public override object this[string key]
    {
      get
      {
        // Reads and writes through the indexer use DefaultRegion and, for writes, DefaultPolicy.
        return Get( key, DefaultRegion );

      }
      set
      {
        Set( key, value, DefaultPolicy, DefaultRegion );
      }
    }

    /// <summary>
    /// Closing here does not end the cache; the next call reopens the connection through
    /// CreateSqliteContext.
    /// </summary>
    public void Dispose()
    {
      if( _connection != null )
        _connection.Close();
      _connection = null;
    }
  }

  /// <summary>
  /// Binder used to bind deserialized types to the executing
  /// assembly instead of the assembly version recorded in the stream.
  /// </summary>
  public sealed class SqliteCacheBinder : SerializationBinder
  {

    /// <summary>
    /// Replaces the recorded assembly name with the full name of the assembly that defines this
    /// binder, so serialized types resolve against it whatever version the stream records.
    /// </summary>
    public override Type BindToType( string assemblyName, string typeName )
    {
      Type retVal = null;

      String execAssembly = Assembly.GetExecutingAssembly().FullName;
      assemblyName = execAssembly;

      retVal = Type.GetType( string.Format( "{0}, {1}", typeName, assemblyName ) );
      return retVal;
    }
  }

  /// <summary>
  /// Carries the current and maximum cache size for the MaxCacheSizeReached event.
  /// </summary>
  public class SqliteCacheEventArgs : EventArgs
  {
    public long CurrentCacheSize { get; private set; }
    public long MaxCacheSize { get; private set; }

    public SqliteCacheEventArgs( long currentSize, long maxSize )
      : base()
    {
      CurrentCacheSize = currentSize;
      MaxCacheSize = maxSize;
    }
  }

  /// <summary>
  /// Pairs a cached value with its expiration policy as it moves between the cache members and the
  /// database.
  /// </summary>
  [Serializable]
  internal class SqliteCachePayload
  {
    public object Payload { get; set; }
    public SerializableCacheItemPolicy Policy { get; set; }
    /// <summary>
    /// The default policy expires ten years from now and has no sliding span; GetDb replaces it
    /// with the stored times.
    /// </summary>
    public SqliteCachePayload( object payload )
    {
      Payload = payload;
      Policy = new SerializableCacheItemPolicy();
      Policy.AbsoluteExpiration = DateTime.Now.AddYears( 10 );
    }

    public SqliteCachePayload( object payload, SerializableCacheItemPolicy policy )
    {
      Payload = payload;
      Policy = policy;
    }
  }

  /// <summary>
  /// Serializable version of cache item policy that only wraps the values that we support.
  /// </summary>
  [Serializable]
  public class SerializableCacheItemPolicy
  {
    public DateTimeOffset AbsoluteExpiration { get; set; }
    TimeSpan _slidingExpiration;
    /// <summary>
    /// Example: setting 5 minutes at 12:00 also sets AbsoluteExpiration to 12:05; a zero or
    /// negative span leaves the absolute time unchanged.
    /// </summary>
    public TimeSpan SlidingExpiration
    {
      get
      {
        return _slidingExpiration;
      }
      set
      {
        _slidingExpiration = value;

        // When we set our sliding we need to set our absolute.
        if( _slidingExpiration > new TimeSpan() )
        {
          AbsoluteExpiration = DateTimeOffset.Now.Add( _slidingExpiration );
        }
      }
    }

    /// <summary>
    /// The absolute time is copied first, so a positive sliding span then replaces it with now plus
    /// that span.
    /// </summary>
    public SerializableCacheItemPolicy( CacheItemPolicy policy )
    {
      AbsoluteExpiration = policy.AbsoluteExpiration;
      SlidingExpiration = policy.SlidingExpiration;
    }

    public SerializableCacheItemPolicy()
    {
      // AbsoluteExpiration stays at default(DateTimeOffset), the earliest possible time, which Get
      // would treat as expired unless a caller sets it, as SqliteCachePayload does.
      SlidingExpiration = new TimeSpan();
    }
  }
}
