/*
 * Keeps the app's packet configs, sub-app records, users and cached count requests in one SQLite
 * file. Each public method goes through Exec or Query, which open a new connection with Open, bind
 * the arguments as $0, $1, ... through Command, and dispose the connection before returning.
 * Writes use INSERT OR REPLACE statements built by Insert from the same column lists that the
 * SELECTs use, so the row-mapping code reads each column by its position in those lists. Tags go
 * through SaveTags on write and are rebuilt by LoadTags with TypeTags.AddType on read.
 */
namespace ObdaZa {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using Microsoft.Data.Sqlite;
  using UnityEngine;

  /// <summary>
  /// The app's database: one SQLite file under Application.persistentDataPath, opened for each
  /// call and created on first use. Tags are stored as their ids in order ("301,303").
  /// </summary>
  public static class DBHelper {
    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so the whole string can run on every
    /// connection without touching existing tables or data.
    /// </summary>
    private const string Schema =
      "CREATE TABLE IF NOT EXISTS packets(packetid TEXT PRIMARY KEY, packetname TEXT, scenetemplate TEXT, packeticonpath TEXT, maxver INTEGER, minver INTEGER, url TEXT, tags TEXT);" +
      "CREATE TABLE IF NOT EXISTS users(unionid TEXT PRIMARY KEY, username TEXT, headimgurl TEXT, Country TEXT, Sex TEXT, Province TEXT, Privilege TEXT, refreshtoken TEXT, lasttime TEXT, tokenexpired INTEGER, type INTEGER, isonlywifi INTEGER, lastuser INTEGER);" +
      "CREATE TABLE IF NOT EXISTS apps(appid TEXT PRIMARY KEY, name TEXT, dlurl TEXT, type INTEGER, isBuy INTEGER, releaseid TEXT, releasedate TEXT, authorname TEXT, sizeinfo TEXT, DownSize TEXT, previewImageUrls TEXT, version TEXT, intruduction TEXT, tags TEXT);" +
      "CREATE TABLE IF NOT EXISTS countcache(tag TEXT PRIMARY KEY, url TEXT, paramsstr TEXT, requesttype INTEGER, errormsg TEXT);";
    /// <summary>
    /// Each list fixes both the INSERT placeholder order and the SELECT column order, and the
    /// mappers read rows by index (r[0], r[1], ...), so adding a column means changing the list,
    /// the Schema and the indexes together.
    /// </summary>
    private const string PacketCols = "packetid, packetname, scenetemplate, packeticonpath, maxver, minver, url, tags";
    private const string AppCols = "appid, name, dlurl, type, isBuy, releaseid, releasedate, authorname, sizeinfo, DownSize, previewImageUrls, version, intruduction, tags";
    private const string UserCols = "unionid, username, headimgurl, Country, Sex, Province, Privilege, refreshtoken, lasttime, tokenexpired, type, isonlywifi, lastuser";
    private const string CountCols = "tag, url, paramsstr, requesttype, errormsg";

    private static SqliteConnection Open() {
      // With pooling off, disposing the connection in Exec and Query closes the file instead of
      // returning the connection to a pool.
      SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(Application.persistentDataPath, "app.db") + ";Pooling=False");
      conn.Open();
      // Running the schema before the caller's statement means a new or deleted database file gets
      // its tables on the first call.
      Command(conn, Schema).ExecuteNonQuery();
      return conn;
    }

    /// <summary>A command whose values are bound as parameters $0, $1, ...</summary>
    private static SqliteCommand Command(SqliteConnection conn, string sql, params object[] args) {
      SqliteCommand cmd = conn.CreateCommand();
      cmd.CommandText = sql;
      for (int i = 0; i < args.Length; i++) {
        // Names match the SQL placeholders by position: Command(conn, "DELETE FROM apps WHERE
        // appid = $0", "a1") binds $0 to "a1"; a null argument is bound as SQL NULL through
        // DBNull.Value.
        cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
      }
      return cmd;
    }

    private static void Exec(string sql, params object[] args) {
      using (SqliteConnection conn = Open()) {
        Command(conn, sql, args).ExecuteNonQuery();
      }
    }

    private static List<object[]> Query(string sql, params object[] args) {
      List<object[]> rows = new List<object[]>();
      using (SqliteConnection conn = Open())
      using (SqliteDataReader reader = Command(conn, sql, args).ExecuteReader()) {
        while (reader.Read()) {
          object[] row = new object[reader.FieldCount];
          reader.GetValues(row);
          for (int i = 0; i < row.Length; i++) {
            // Turning DBNull into null lets the mappers cast with (string)r[i], which gives null
            // for a NULL column instead of throwing, and Convert.ToInt32(null) gives 0.
            row[i] = row[i] is DBNull ? null : row[i];
          }
          rows.Add(row);
        }
      }
      return rows;
    }

    /// <summary>
    /// The placeholder count comes from the number of comma-separated names: CountCols gives
    /// "INSERT OR REPLACE INTO countcache(tag, url, paramsstr, requesttype, errormsg)
    /// VALUES($0,$1,$2,$3,$4)". Callers must pass values in the order of the list. On a primary-key
    /// clash SQLite deletes the old row and inserts the new one.
    /// </summary>
    private static string Insert(string table, string cols) {
      string[] names = cols.Split(',');
      for (int i = 0; i < names.Length; i++) {
        names[i] = "$" + i;
      }
      return "INSERT OR REPLACE INTO " + table + "(" + cols + ") VALUES(" + string.Join(",", names) + ")";
    }

    private static string SaveTags(TypeTags tags) {
      // An empty type list gives "", which LoadTags reads back as no tags.
      return string.Join(",", tags.types.ConvertAll(t => t.id.ToString()));
    }

    private static void LoadTags(TypeTags tags, object text) {
      // A NULL tags column becomes "", and RemoveEmptyEntries drops the empty piece, so nothing is
      // added; an entry that is not a number in 0..65535 makes ushort.Parse throw, which ends the
      // whole read.
      foreach (string id in ((string)text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
        tags.AddType(new TypeBase(ushort.Parse(id)));
      }
    }

    public static void InsertOrReplacePacketConfigInfo(PacketResConfig c) {
      // The arguments follow PacketCols one for one; maxver and minver are stored as INTEGER.
      Exec(Insert("packets", PacketCols), c.packetid, c.packetname, c.scenetemplate, c.packeticonpath, c.maxver, c.minver, c.url, SaveTags(c.Tags));
    }

    public static void DelPacketConfig(string packetid) {
      Exec("DELETE FROM packets WHERE packetid = $0", packetid);
    }

    public static Dictionary<string, PacketResConfig> GetPacketsDic() {
      Dictionary<string, PacketResConfig> dic = new Dictionary<string, PacketResConfig>();
      // Ordering by rowid gives insertion order; a packet saved again through INSERT OR REPLACE is
      // deleted and inserted anew, so it moves to the end.
      foreach (object[] r in Query("SELECT " + PacketCols + " FROM packets ORDER BY rowid")) {
        PacketResConfig c = new PacketResConfig { packetid = (string)r[0], packetname = (string)r[1], scenetemplate = (string)r[2],
          packeticonpath = (string)r[3], maxver = Convert.ToInt32(r[4]), minver = Convert.ToInt32(r[5]), url = (string)r[6] };
        LoadTags(c.Tags, r[7]);
        dic[c.packetid] = c;
      }
      return dic;
    }

    public static void CreateApp(SubAppBean a) {
      Exec(Insert("apps", AppCols), a.appid, a.name, a.dlurl, a.type, a.isBuy, a.releaseid, a.releasedate, a.authorname, a.sizeinfo,
        a.DownSize, a.previewImageUrls, a.version, a.intruduction, SaveTags(a.tags));
    }

    public static void DelApp(string appid) {
      Exec("DELETE FROM apps WHERE appid = $0", appid);
    }

    /// <summary>
    /// The where text is pasted after "FROM apps" as is, and only its values are bound as
    /// parameters; the callers here pass fixed strings.
    /// </summary>
    private static List<SubAppBean> Apps(string where, params object[] args) {
      List<SubAppBean> apps = new List<SubAppBean>();
      foreach (object[] r in Query("SELECT " + AppCols + " FROM apps " + where, args)) {
        // Convert.ToUInt16 throws OverflowException if the stored type lies outside 0..65535.
        SubAppBean a = new SubAppBean { appid = (string)r[0], name = (string)r[1], dlurl = (string)r[2], type = Convert.ToUInt16(r[3]),
          isBuy = Convert.ToInt32(r[4]), releaseid = (string)r[5], releasedate = (string)r[6], authorname = (string)r[7],
          sizeinfo = (string)r[8], DownSize = (string)r[9], previewImageUrls = (string)r[10], version = (string)r[11], intruduction = (string)r[12] };
        LoadTags(a.tags, r[13]);
        apps.Add(a);
      }
      return apps;
    }

    public static Dictionary<string, SubAppBean> GetAppsDic() {
      Dictionary<string, SubAppBean> dic = new Dictionary<string, SubAppBean>();
      foreach (SubAppBean a in Apps("ORDER BY rowid")) {
        dic[a.appid] = a;
      }
      return dic;
    }

    public static SubAppBean GetSingleAppByAppID(string appid) {
      List<SubAppBean> apps = Apps("WHERE appid = $0", appid);
      // appid is the primary key, so the query gives one row or none; none gives null.
      return apps.Count == 0 ? null : apps[0];
    }

    /// <summary>Saves the user as the last one of its login type.</summary>
    public static void CreateUserinfo(UserInfoBean u) {
      // Clearing the flag before the insert leaves the new row, written with lastuser = 1, as the
      // only flagged user of its type; in the other order the new row would be cleared too.
      Exec("UPDATE users SET lastuser = 0 WHERE type = $0", u.type);
      Exec(Insert("users", UserCols), u.unionid, u.username, u.headimgurl, u.Country, u.Sex, u.Province, u.Privilege, u.refreshtoken,
        u.lasttime, u.tokenexpired, u.type, u.isonlywifi, 1);
    }

    public static UserInfoBean GetLastUser(int logintype) {
      // Only a row flagged by CreateUserinfo matches, so lastuser is set to 1 directly instead of
      // read from the row.
      List<object[]> rows = Query("SELECT " + UserCols + " FROM users WHERE type = $0 AND lastuser = 1", logintype);
      if (rows.Count == 0) {
        return null;
      }
      object[] r = rows[0];
      return new UserInfoBean { unionid = (string)r[0], username = (string)r[1], headimgurl = (string)r[2], Country = (string)r[3],
        Sex = (string)r[4], Province = (string)r[5], Privilege = (string)r[6], refreshtoken = (string)r[7], lasttime = (string)r[8],
        tokenexpired = Convert.ToInt32(r[9]), type = Convert.ToInt32(r[10]), isonlywifi = Convert.ToInt32(r[11]), lastuser = 1 };
    }

    /// <summary>A cached request replaces an earlier one with the same tag.</summary>
    public static void SaveCountCache(CountBean cb) {
      // The replaced row gets a new rowid, so it moves to the end of GetAllCountCache's order.
      Exec(Insert("countcache", CountCols), cb.tag, cb.url, cb.paramsstr, cb.requesttype, cb.errormsg);
    }

    public static void DelCountCache(CountBean cb) {
      // Only the tag, the primary key, picks the row; the other fields of cb are not read.
      Exec("DELETE FROM countcache WHERE tag = $0", cb.tag);
    }

    public static List<CountBean> GetAllCountCache() {
      List<CountBean> list = new List<CountBean>();
      foreach (object[] r in Query("SELECT " + CountCols + " FROM countcache ORDER BY rowid")) {
        list.Add(new CountBean { tag = (string)r[0], url = (string)r[1], paramsstr = (string)r[2], requesttype = Convert.ToInt32(r[3]), errormsg = (string)r[4] });
      }
      return list;
    }
  }
}
