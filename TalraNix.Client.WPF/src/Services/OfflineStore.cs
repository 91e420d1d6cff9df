/*
 * Keeps a standalone SQLite database that lets the point-of-sale client log in, look up catalogue
 * data and record sales while disconnected. Init creates the folder and tables, and TryProbe runs
 * Init plus a test query to report whether the database is usable. Accounts hold a salted PBKDF2
 * hash that VerifyAccount checks. Products, categories, payment methods and members are replaced
 * wholesale from JSON rows and read back as their stored JSON payloads, while per-store retail
 * prices are cleared once and then appended in batches. Sales wait in offline_orders with an
 * uploaded flag of 0 (pending), 1 (uploaded) or 2 (skipped). Database work uses a fresh pooled
 * connection per call, mostly under the shared SyncRoot lock, and most methods log failures and
 * return a neutral value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalraNix.Client.WPF.Services
{
    /// <summary>
    /// 离线单机版存储（SQLite）。与在线缓存分离，独立库：%APPDATA%\talranix\offline.db
    /// </summary>
    public static class OfflineStore
    {
        /// <summary>
        /// Kept apart from the online cache in the roaming application-data folder. Init creates
        /// the talranix folder if it is absent.
        /// </summary>
        public static string DbPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "talranix", "offline.db");

        /// <summary>
        /// Every method opens and closes its own connection from this string; Pooling=True lets the
        /// provider reuse connections across these many short open/close cycles.
        /// </summary>
        static string ConnStr
        {
            get { return "Data Source=" + DbPath + ";Version=3;Pooling=True;"; }
        }

        /// <summary>
        /// Can run on every start because each CREATE uses IF NOT EXISTS, so existing tables and
        /// their rows are kept; an existing table also keeps its old columns when this script later
        /// adds new ones.
        /// </summary>
        public static void Init()
        {
            lock (SyncRoot)
            {
                try
                {
                    // The folder is created first because SQLite creates a missing database file
                    // but not its missing parent directories.
                    var dir = Path.GetDirectoryName(DbPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // The whole script runs in one ExecuteNonQuery call. The UNIQUE
                            // order_no in offline_orders is what EnqueueOrder's INSERT OR REPLACE
                            // relies on. offline_store_prices is keyed by the (product_id,
                            // store_id) pair.
                            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS offline_accounts (
  username TEXT PRIMARY KEY, pwd_hash TEXT NOT NULL, pwd_salt TEXT NOT NULL,
  display_name TEXT, role TEXT, user_id INTEGER, store_id INTEGER,
  store_name TEXT, store_phone TEXT, customer_id TEXT, last_login_at TEXT);
CREATE TABLE IF NOT EXISTS offline_products (
  product_id INTEGER PRIMARY KEY, name TEXT, barcode TEXT, category_id INTEGER,
  price REAL, payload TEXT);
CREATE TABLE IF NOT EXISTS offline_categories (id INTEGER PRIMARY KEY, name TEXT, parent_id INTEGER, payload TEXT);
DROP TABLE IF EXISTS offline_subcodes; -- 多规格功能已移除，清理本地旧表
CREATE TABLE IF NOT EXISTS offline_payment_methods (code TEXT PRIMARY KEY, name TEXT, enabled INTEGER, payload TEXT);
-- 全门店零售价（离线交换专用）：商品在每个店的零售价，按登录账号的门店取价
CREATE TABLE IF NOT EXISTS offline_store_prices (
  product_id INTEGER, store_id INTEGER, retail_price REAL, PRIMARY KEY(product_id, store_id));
CREATE TABLE IF NOT EXISTS offline_members (
  member_id INTEGER PRIMARY KEY, name TEXT, phone TEXT, card_no TEXT, member_code TEXT,
  category_id INTEGER, discount_rate REAL, payload TEXT);
CREATE TABLE IF NOT EXISTS offline_orders (
  id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT UNIQUE, payload TEXT NOT NULL,
  created_at TEXT, uploaded INTEGER DEFAULT 0, uploaded_at TEXT, retry_count INTEGER DEFAULT 0, last_error TEXT);
CREATE TABLE IF NOT EXISTS offline_meta (key TEXT PRIMARY KEY, value TEXT);";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so callers carry on. A broken database then shows
                    // up as later methods returning their fallbacks, or through TryProbe's
                    // follow-up query.
                    Log("初始化离线库失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes under the application base directory, not beside DbPath. Every error inside is
        /// swallowed, so a failed log write cannot escape into the caller's own catch block.
        /// </summary>
        static void Log(string line)
        {
            try
            {
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Each entry is one line, prefixed with the local time in yyyy-MM-dd HH:mm:ss and
                // ending in a bare \n.
                File.AppendAllText(Path.Combine(dir, "offline.log"),
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\n", DateTime.Now, line));
            }
            catch { }
        }

        /// <summary>
        /// Returns true with an empty error only when Init and a COUNT over offline_meta both
        /// succeed. Init swallows its own errors, so a failed setup is detected here only through
        /// that query failing.
        /// </summary>
        public static bool TryProbe(out string error)
        {
            try
            {
                ProbeCore();
                error = "";
                return true;
            }
            catch (Exception ex)
            {
                // Falls back to the exception's type name when its message is null.
                error = ex.Message ?? ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// The COUNT result is discarded; the query only proves the file opens and offline_meta
        /// exists. The test query itself runs outside SyncRoot.
        /// </summary>
        static void ProbeCore()
        {
            // Init takes SyncRoot itself, so the schema exists (or its failure is logged) before
            // the test query runs.
            Init();
            using (var conn = new SQLiteConnection(ConnStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM offline_meta";
                    cmd.ExecuteScalar();
                }
            }
        }

        // ================= 账号 =================

        static string HashPassword(string password, string salt)
        {
            // Derives 32 bytes with Rfc2898DeriveBytes (PBKDF2, 10000 iterations, its default
            // HMAC-SHA1) from the password and the Base64-decoded salt, and returns them as a
            // 44-character Base64 string. The same password and salt always give the same string,
            // which is what VerifyAccount compares. A null password or a salt that is not valid
            // Base64 throws, and both callers catch that.
            using (var sha = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 10000))
                return Convert.ToBase64String(sha.GetBytes(32));
        }

        /// <summary>
        /// Stores or overwrites the account keyed by username. Each save makes a fresh random salt,
        /// so saving again changes both salt and hash, and only the latest password verifies
        /// afterwards. Failures, including a null password, are logged and nothing is written.
        /// </summary>
        public static void SaveAccount(string username, string password,
            string displayName, string role, int userId, int storeId,
            string storeName, string storePhone, string customerId)
        {
            lock (SyncRoot)
            {
                try
                {
                    // 16 random bytes become a 24-character Base64 salt.
                    var saltBytes = new byte[16];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(saltBytes);
                    var salt = Convert.ToBase64String(saltBytes);
                    var hash = HashPassword(password, salt);
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = @"INSERT OR REPLACE INTO offline_accounts
(username,pwd_hash,pwd_salt,display_name,role,user_id,store_id,store_name,store_phone,customer_id,last_login_at)
VALUES(@u,@h,@s,@dn,@r,@uid,@sid,@sn,@sp,@cid,@t)";
                            cmd.Parameters.AddWithValue("@u", username);
                            cmd.Parameters.AddWithValue("@h", hash);
                            cmd.Parameters.AddWithValue("@s", salt);
                            cmd.Parameters.AddWithValue("@dn", displayName ?? "");
                            // Null text fields are stored as empty strings, except role, which
                            // defaults to cashier.
                            cmd.Parameters.AddWithValue("@r", role ?? "cashier");
                            cmd.Parameters.AddWithValue("@uid", userId);
                            cmd.Parameters.AddWithValue("@sid", storeId);
                            cmd.Parameters.AddWithValue("@sn", storeName ?? "");
                            cmd.Parameters.AddWithValue("@sp", storePhone ?? "");
                            cmd.Parameters.AddWithValue("@cid", customerId ?? "");
                            // last_login_at records the time of this save; VerifyAccount reads it
                            // but never updates it.
                            cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("保存离线账号失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Account data returned on a successful offline login. The stored hash and salt are not
        /// copied into it.
        /// </summary>
        public class OfflineAccount
        {
            public string Username;
            public string DisplayName;
            public string Role;
            public int UserId;
            public int StoreId;
            public string StoreName;
            public string StorePhone;
            public string CustomerId;
            /// <summary>
            /// Holds DateTime.MinValue when the stored text does not parse.
            /// </summary>
            public DateTime LastLoginAt;
        }

        /// <summary>
        /// Returns null for an unknown user, a wrong password or any database error, so a caller
        /// cannot tell these cases apart.
        /// </summary>
        public static OfflineAccount VerifyAccount(string username, string password)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT * FROM offline_accounts WHERE username=@u";
                            cmd.Parameters.AddWithValue("@u", username);
                            using (var rdr = cmd.ExecuteReader())
                            {
                                if (!rdr.Read()) return null;
                                var hash = rdr["pwd_hash"].ToString();
                                var salt = rdr["pwd_salt"].ToString();
                                // The candidate password is hashed with the row's own salt and
                                // compared as Base64 text against the stored hash.
                                if (HashPassword(password, salt) != hash) return null;
                                DateTime parsed;
                                // The TryParse results are not checked: values that fail to parse
                                // leave DateTime.MinValue and 0 for the ids.
                                DateTime.TryParse(rdr["last_login_at"].ToString(), out parsed);
                                int userId, storeId;
                                int.TryParse(rdr["user_id"].ToString(), out userId);
                                int.TryParse(rdr["store_id"].ToString(), out storeId);
                                // Username echoes the argument rather than the stored column.
                                return new OfflineAccount
                                {
                                    Username = username,
                                    DisplayName = rdr["display_name"].ToString(),
                                    Role = rdr["role"].ToString(),
                                    UserId = userId,
                                    StoreId = storeId,
                                    StoreName = rdr["store_name"].ToString(),
                                    StorePhone = rdr["store_phone"].ToString(),
                                    CustomerId = rdr["customer_id"].ToString(),
                                    LastLoginAt = parsed
                                };
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("校验离线账号失败: " + ex.Message);
                    return null;
                }
            }
        }

        public static bool HasAnyAccount()
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT COUNT(*) FROM offline_accounts";
                            // Any error, such as a missing table, also yields false.
                            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                        }
                    }
                }
                catch { return false; }
            }
        }

        // ================= 商品/分类/付款方式/会员 =================

        static void ReplaceAll(string table, IEnumerable<JObject> rows, Action<SQLiteCommand, JObject> bind)
        {
            // Deletes every row of the table and inserts the given rows inside one transaction; an
            // empty rows sequence therefore just empties the table. bind must set CommandText and
            // the parameters on each fresh command. The table name is concatenated into SQL, and
            // the callers here pass fixed names.
            using (var conn = new SQLiteConnection(ConnStr))
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    // 清空重建，保证一次性交换的是全量
                    using (var del = conn.CreateCommand())
                    {
                        del.CommandText = "DELETE FROM " + table;
                        del.ExecuteNonQuery();
                    }
                    // rows is enumerated once, inside the transaction, so a lazy sequence that
                    // throws aborts the whole replacement.
                    foreach (var row in rows)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            bind(cmd, row);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Commit is reached only after every row inserts. An exception before it
                    // leaves the transaction uncommitted, disposing it rolls the delete back so
                    // the previous rows remain, and the exception reaches the caller's catch.
                    tx.Commit();
                }
            }
        }

        public static void ReplaceProducts(IEnumerable<JObject> rows)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Rows are /api/store-prices rows: product_id, category_id and retail_price,
                    // falling back to id, categoryId and price. Duplicate ids overwrite each other
                    // and the last one wins. A missing or unconvertible id becomes 0, so all such
                    // rows collapse into product 0.
                    ReplaceAll("offline_products", rows, (cmd, r) =>
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO offline_products (product_id,name,barcode,category_id,price,payload) VALUES (@id,@n,@b,@c,@p,@pl)";
                        // A product_id key holding JSON null still counts as present, because the
                        // indexer returns a null-valued token rather than C# null. Val then yields
                        // 0 instead of falling back to id.
                        cmd.Parameters.AddWithValue("@id", Val(r, r["product_id"] != null ? "product_id" : "id"));
                        cmd.Parameters.AddWithValue("@n", Str(r, "name"));
                        cmd.Parameters.AddWithValue("@b", Str(r, "barcode"));
                        cmd.Parameters.AddWithValue("@c", Val(r, r["category_id"] != null ? "category_id" : "categoryId"));
                        // For example, {"price":"12.50"} with no retail_price stores 12.50. Text
                        // values are parsed by Convert.ToDecimal with the current culture.
                        cmd.Parameters.AddWithValue("@p", Dec(r, r["retail_price"] != null ? "retail_price" : "price"));
                        // The full source object is kept as payload. GetProducts returns these
                        // payloads, not the extracted columns, so consumers read the original JSON
                        // keys.
                        cmd.Parameters.AddWithValue("@pl", r.ToString(Formatting.None));
                    });
                }
                catch (Exception ex)
                {
                    Log("写离线商品失败: " + ex.Message);
                }
            }
        }

        public static void ReplaceCategories(IEnumerable<JObject> rows)
        {
            lock (SyncRoot)
            {
                try
                {
                    ReplaceAll("offline_categories", rows, (cmd, r) =>
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO offline_categories (id,name,parent_id,payload) VALUES (@id,@n,@p,@pl)";
                        // Rows without a usable id all land on id 0 and replace each other.
                        cmd.Parameters.AddWithValue("@id", Val(r, "id"));
                        cmd.Parameters.AddWithValue("@n", Str(r, "name"));
                        // A missing parentId becomes 0, so a category without one is stored with
                        // parent_id 0.
                        cmd.Parameters.AddWithValue("@p", Val(r, "parentId"));
                        cmd.Parameters.AddWithValue("@pl", r.ToString(Formatting.None));
                    });
                }
                catch (Exception ex)
                {
                    Log("写离线分类失败: " + ex.Message);
                }
            }
        }

        public static void ReplacePaymentMethods(IEnumerable<JObject> rows)
        {
            lock (SyncRoot)
            {
                try
                {
                    ReplaceAll("offline_payment_methods", rows, (cmd, r) =>
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO offline_payment_methods (code,name,enabled,payload) VALUES (@c,@n,@e,@pl)";
                        cmd.Parameters.AddWithValue("@c", Str(r, "code"));
                        cmd.Parameters.AddWithValue("@n", Str(r, "name"));
                        // A row is disabled only when isEnabled or enabled renders as exactly "0".
                        // For example, {"isEnabled":0} stores 0, while a row with neither key
                        // stores 1.
                        cmd.Parameters.AddWithValue("@e", Str(r, "isEnabled") == "0" || Str(r, "enabled") == "0" ? 0 : 1);
                        cmd.Parameters.AddWithValue("@pl", r.ToString(Formatting.None));
                    });
                }
                catch (Exception ex)
                {
                    Log("写离线付款方式失败: " + ex.Message);
                }
            }
        }

        public static void ReplaceMembers(IEnumerable<JObject> rows)
        {
            lock (SyncRoot)
            {
                try
                {
                    ReplaceAll("offline_members", rows, (cmd, r) =>
                    {
                        cmd.CommandText = @"INSERT OR REPLACE INTO offline_members
(member_id,name,phone,card_no,member_code,category_id,discount_rate,payload) VALUES (@id,@n,@ph,@c,@mc,@cid,@dr,@pl)";
                        // Rows without a usable id all land on member_id 0 and replace each other,
                        // the last one winning.
                        cmd.Parameters.AddWithValue("@id", Val(r, "id"));
                        cmd.Parameters.AddWithValue("@n", Str(r, "name"));
                        cmd.Parameters.AddWithValue("@ph", Str(r, "phone"));
                        cmd.Parameters.AddWithValue("@c", Str(r, "cardNo"));
                        cmd.Parameters.AddWithValue("@mc", Str(r, "memberCode"));
                        cmd.Parameters.AddWithValue("@cid", Val(r, "categoryId"));
                        // A missing or unconvertible discountRate becomes 0.
                        cmd.Parameters.AddWithValue("@dr", Dec(r, "discountRate"));  // 折扣
                        cmd.Parameters.AddWithValue("@pl", r.ToString(Formatting.None));
                    });
                }
                catch (Exception ex)
                {
                    Log("写离线会员失败: " + ex.Message);
                }
            }
        }

        // ───────── 全门店零售价表（离线交换专用） ─────────

        /// <summary>清空离线价格表（全量配置前先清）</summary>
        public static void ClearStorePrices()
        {
            // Runs as its own statement, separate from AppendStorePrices' transactions. A full
            // reload is therefore this call followed by one or more append batches, and a failure
            // between batches leaves the table partly filled.
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM offline_store_prices";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("清空离线价格表失败: " + ex.Message);
                }
            }
        }

        /// <summary>批量追加 store_retail_prices（分批传入，只 Append 不清）</summary>
        public static int AppendStorePrices(IEnumerable<JObject> rows)
        {
            // Unlike the other writers, this method has no catch. An exception propagates to the
            // caller, and disposing the uncommitted transaction discards this batch, while earlier
            // committed batches stay.
            int count = 0;
            lock (SyncRoot)
            {
                using (var conn = new SQLiteConnection(ConnStr))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = conn.CreateCommand())
                    {
                        // One command with typed parameters is reused for every row; only the
                        // parameter values change.
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT OR REPLACE INTO offline_store_prices (product_id, store_id, retail_price) VALUES (@p,@s,@r)";
                        // Val yields 0 for missing or unconvertible keys, so such rows are written
                        // under product 0 or store 0.
                        var pPid = cmd.Parameters.Add("@p", DbType.Int64);
                        var pSid = cmd.Parameters.Add("@s", DbType.Int64);
                        var pRp = cmd.Parameters.Add("@r", DbType.Double);
                        foreach (var r in rows)
                        {
                            pPid.Value = Val(r, "productId");
                            pSid.Value = Val(r, "storeId");
                            // Dec returns a decimal, cast to double for the REAL column;
                            // GetStorePriceMap converts it back to decimal.
                            pRp.Value = (double)Dec(r, "retailPrice");
                            cmd.ExecuteNonQuery();
                            // count includes rows that replaced an existing (product_id, store_id)
                            // pair, so it can exceed the number of distinct prices stored.
                            count++;
                        }
                        tx.Commit();
                    }
                }
            }
            return count;
        }

        /// <summary>取指定门店的零售价字典 (productId → retailPrice)</summary>
        public static Dictionary<int, decimal> GetStorePriceMap(int storeId)
        {
            var map = new Dictionary<int, decimal>();
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT product_id, retail_price FROM offline_store_prices WHERE store_id=@s";
                            cmd.Parameters.AddWithValue("@s", storeId);
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // Stored ids are 64-bit. One above Int32.MaxValue makes
                                    // Convert.ToInt32 throw, which ends the loop, logs the error
                                    // and returns the prices read so far.
                                    int pid = Convert.ToInt32(rdr["product_id"]);
                                    // A SQL NULL price maps to 0. A storeId with no rows returns
                                    // an empty map.
                                    decimal rp = rdr["retail_price"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["retail_price"]);
                                    map[pid] = rp;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("读离线价格表失败: " + ex.Message);
                }
            }
            return map;
        }

        public static int CountStorePrices()
        {
            return CountTable("offline_store_prices");
        }

        public static List<JObject> GetProducts()
        {
            return ReadPayloadTable("offline_products");
        }

        public static List<JObject> GetCategories()
        {
            return ReadPayloadTable("offline_categories");
        }

        public static List<JObject> GetPaymentMethods()
        {
            return ReadPayloadTable("offline_payment_methods");
        }

        public static List<JObject> GetMembers()
        {
            return ReadPayloadTable("offline_members");
        }

        /// <summary>
        /// Returns each row's payload parsed back into a JObject, in the order SQLite returns them.
        /// Blank payloads and ones that fail to parse are skipped silently, and a query failure
        /// returns the rows gathered so far.
        /// </summary>
        static List<JObject> ReadPayloadTable(string table)
        {
            var list = new List<JObject>();
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT payload FROM " + table;
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    // A SQL NULL comes back as DBNull, whose text is empty, so
                                    // such rows are skipped by the blank check.
                                    var payload = rdr["payload"] == null ? "" : rdr["payload"].ToString();
                                    if (!string.IsNullOrWhiteSpace(payload))
                                    {
                                        try { list.Add(JObject.Parse(payload)); }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("读离线表 " + table + " 失败: " + ex.Message);
                }
            }
            return list;
        }

        public static int CountTable(string table)
        {
            // Only names made of letters, digits and underscores reach the concatenated SQL. Any
            // other name, a missing table or any error returns 0, the same as an empty table.
            if (string.IsNullOrEmpty(table) || !Regex.IsMatch(table, "^[A-Za-z0-9_]+$")) return 0;
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT COUNT(*) FROM " + table;
                            return Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                }
                catch { return 0; }
            }
        }

        // ================= 离线订单暂存 =================

        public static bool EnqueueOrder(string orderNo, string payloadJson)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // order_no is UNIQUE, so enqueuing an existing order number deletes
                            // the old row and inserts a new one. The new row gets a new id,
                            // uploaded 0, retry_count 0 and a null uploaded_at, even if the old
                            // row had already been uploaded or skipped.
                            cmd.CommandText = @"INSERT OR REPLACE INTO offline_orders
(order_no,payload,created_at,uploaded,retry_count,last_error) VALUES (@no,@pl,@t,0,0,'')";
                            cmd.Parameters.AddWithValue("@no", orderNo);
                            cmd.Parameters.AddWithValue("@pl", payloadJson);
                            cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // true means the row was written; on false, the failure has been logged.
                    return true;
                }
                catch (Exception ex)
                {
                    Log("暂存离线单失败: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// A queued sale as read for upload. Id is the row id that MarkUploaded, MarkFailed and
        /// MarkSkipped take.
        /// </summary>
        public class PendingOrder
        {
            public long Id;
            public string OrderNo;
            public string Payload;
            public DateTime CreatedAt;
            public int RetryCount;
        }

        /// <summary>
        /// Returns only rows with uploaded=0, oldest id first. Rows passed to MarkFailed stay in
        /// the list, because nothing here filters on retry_count. On error, the rows read so far
        /// are returned.
        /// </summary>
        public static List<PendingOrder> GetPendingOrders()
        {
            var list = new List<PendingOrder>();
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT id,order_no,payload,created_at,retry_count FROM offline_orders WHERE uploaded=0 ORDER BY id";
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    DateTime t;
                                    DateTime.TryParse(rdr["created_at"].ToString(), out t);
                                    int rt;
                                    int.TryParse(rdr["retry_count"].ToString(), out rt);
                                    long pid;
                                    long.TryParse(rdr["id"].ToString(), out pid);
                                    list.Add(new PendingOrder
                                    {
                                        Id = pid,
                                        OrderNo = rdr["order_no"].ToString(),
                                        Payload = rdr["payload"].ToString(),
                                        CreatedAt = t,
                                        RetryCount = rt
                                    });
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("读待上传单失败: " + ex.Message);
                }
            }
            return list;
        }

        /// <summary>
        /// Counts the same uploaded=0 rows that GetPendingOrders returns; also returns 0 on error.
        /// </summary>
        public static int GetPendingCount()
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT COUNT(*) FROM offline_orders WHERE uploaded=0";
                            return Convert.ToInt32(cmd.ExecuteScalar());
                        }
                    }
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Sets uploaded=1 and clears last_error. An unknown id updates nothing and raises no
        /// error.
        /// </summary>
        public static void MarkUploaded(long id)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE offline_orders SET uploaded=1,uploaded_at=@t,last_error='' WHERE id=@id";
                            cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("标记已上传失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Leaves uploaded at 0, so the order is offered again, and increments retry_count.
        /// </summary>
        public static void MarkFailed(long id, string error)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE offline_orders SET retry_count=retry_count+1,last_error=@e WHERE id=@id";
                            // Keeps at most 300 characters, so a 450-character error is stored as
                            // its first 300; null is stored as empty text.
                            cmd.Parameters.AddWithValue("@e", (error ?? "").Length > 300 ? error.Substring(0, 300) : (error ?? ""));
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("标记上传失败失败: " + ex.Message);
                }
            }
        }

        /// <summary>跳过（服务端已存在 / 重复单 / 恒久业务校验失败）。归档不再重试。</summary>
        public static void MarkSkipped(long id, string reason)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // uploaded=2 removes the row from GetPendingOrders and
                            // GetPendingCount, while keeping it in the table with its reason,
                            // truncated to 300 characters like MarkFailed's error.
                            cmd.CommandText = "UPDATE offline_orders SET uploaded=2,uploaded_at=@t,last_error=@e WHERE id=@id";
                            cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd.Parameters.AddWithValue("@e", (reason ?? "").Length > 300 ? reason.Substring(0, 300) : (reason ?? ""));
                            cmd.Parameters.AddWithValue("@id", id);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("归档离线单失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Upserts by key. A null value is stored as empty text, so GetMeta cannot distinguish null
        /// from "".
        /// </summary>
        public static void SetMeta(string key, string value)
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "INSERT OR REPLACE INTO offline_meta (key,value) VALUES (@k,@v)";
                            cmd.Parameters.AddWithValue("@k", key);
                            cmd.Parameters.AddWithValue("@v", value ?? "");
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("写离线元数据失败: " + ex.Message);
                }
            }
        }

        public static string GetMeta(string key, string def = "")
        {
            lock (SyncRoot)
            {
                try
                {
                    using (var conn = new SQLiteConnection(ConnStr))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT value FROM offline_meta WHERE key=@k";
                            cmd.Parameters.AddWithValue("@k", key);
                            var o = cmd.ExecuteScalar();
                            // ExecuteScalar returns null when no row matches, which gives def; any
                            // failure also gives def.
                            return o == null ? def : o.ToString();
                        }
                    }
                }
                catch { return def; }
            }
        }

        // ================= 辅助 =================

        static long Val(JObject r, string prop)
        {
            // Converts the property's raw value to a 64-bit integer. A missing key returns 0, and
            // JSON null also gives 0 because Convert.ToInt64(null) is 0. For example, "42" gives
            // 42, 3.7 gives 4 because Convert rounds doubles, and "abc" throws and returns 0.
            try
            {
                var t = r[prop];
                return t == null ? 0 : Convert.ToInt64(t.Value<object>());
            }
            catch { return 0; }
        }

        static decimal Dec(JObject r, string prop)
        {
            try
            {
                var t = r[prop];
                // Works like Val but converts to decimal: 12.5 gives 12.5, text is parsed with the
                // current culture, and a missing or unconvertible value gives 0.
                return t == null ? 0 : Convert.ToDecimal(t.Value<object>());
            }
            catch { return 0; }
        }

        static string Str(JObject r, string prop)
        {
            var t = r[prop];
            // A missing key or JSON null gives "". Strings come back without quotes, while nested
            // objects or arrays come back as their JSON text.
            return t == null ? "" : t.ToString();
        }

        /// <summary>
        /// One process-wide lock shared by every method that takes it, so database calls from
        /// different threads run one at a time; it does not coordinate with other processes using
        /// the same file. As a static initializer, it exists before any method here runs, even
        /// though it is declared last.
        /// </summary>
        static readonly object SyncRoot = new object();
    }
}
