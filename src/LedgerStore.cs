/*
 * Keeps an encrypted SQLite ledger of card-replacement cases, the admins who log in with card and
 * PIN, an append-only audit trail, and optional intake photos. It also writes passphrase-encrypted
 * archives to a backup folder and restores them into an empty directory. The constructor loads or
 * creates the 32-byte database key and the schema. Every method then gets a fresh keyed connection
 * from Open. Writers run under the gate lock, and most use one transaction so the audit row
 * commits or rolls back with the change. Cases go from pending to complete, and each change must
 * present the case's last updated text so concurrent edits are refused. SmbBackupConnection keeps
 * the backup share connected only while an archive is written.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

internal sealed class LedgerStore
{
    readonly string dataDir, dbPath;
    /// <summary>
    /// Raw 32-byte database key. The same bytes are handed to SQLCipher by Open and are put inside
    /// each backup archive.
    /// </summary>
    readonly byte[] key;
    readonly string backupDir;
    readonly string backupPassphrase;
    readonly string backupUser;
    /// <summary>
    /// Password for the backup share in its protected form. It is passed to HostSecret.Read only
    /// when SmbBackupConnection connects.
    /// </summary>
    readonly string backupPasswordProtected;
    /// <summary>
    /// Set only by Backup and SetBackupFailure. BackupHealthy is true only after at least one
    /// successful backup with no failure recorded since.
    /// </summary>
    string lastBackup, backupError;
    public bool BackupHealthy => lastBackup != null && backupError == null;
    public string BackupError => backupError;
    /// <summary>
    /// True as soon as any row exists in admins, whatever its role. It opens its own connection on
    /// every read.
    /// </summary>
    public bool HasOwner { get { using var db = Open(); using var c = db.CreateCommand(); c.CommandText = "SELECT EXISTS(SELECT 1 FROM admins)"; return Convert.ToInt32(c.ExecuteScalar()) == 1; } }
    /// <summary>
    /// Maps session token to admin id and last-use time. It lives only in memory, so a restart logs
    /// everyone out. It is read and written only under gate.
    /// </summary>
    readonly Dictionary<string, (long id, DateTime last)> sessions = [];
    /// <summary>
    /// Serializes every writer and all session access within this process. Other processes are held
    /// off only by SQLite locking and the 5-second busy timeout.
    /// </summary>
    readonly object gate = new();
    public LedgerStore(string dir, string backupDir, string backupPassphrase, string backupUser = null, string backupPasswordProtected = null)
    {
        dataDir = dir;
        this.backupDir = backupDir;
        this.backupPassphrase = backupPassphrase;
        this.backupUser = backupUser;
        this.backupPasswordProtected = backupPasswordProtected;
        dbPath = Path.Combine(dir, "ledger.db");
        var keyPath = Path.Combine(dir, "ledger.key");
        // On Windows the key file holds DPAPI machine-scope ciphertext. Elsewhere it holds the key
        // as Base64 text, written as UTF-8 bytes and read back with ReadAllText. Restore writes
        // the key file in the same two forms.
        if (File.Exists(keyPath)) key = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, DataProtectionScope.LocalMachine) : Convert.FromBase64String(File.ReadAllText(keyPath));
        else { key = RandomNumberGenerator.GetBytes(32); File.WriteAllBytes(keyPath, OperatingSystem.IsWindows() ? ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine) : System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(key))); }
        using var db = Open();
        // The partial unique index allows at most one pending case per old card, but only for
        // source 'current'. Historical drafts may repeat a card, and completed cases free the card
        // again. CreateCase turns a violation of this index into a duplicate-registration error.
        Execute(db, @"CREATE TABLE IF NOT EXISTS admins(id INTEGER PRIMARY KEY, card TEXT UNIQUE NOT NULL, name TEXT NOT NULL, role TEXT NOT NULL, salt BLOB NOT NULL, pin_hash BLOB NOT NULL, failed INTEGER NOT NULL DEFAULT 0, lock_until TEXT);
CREATE TABLE IF NOT EXISTS cases(id INTEGER PRIMARY KEY, created TEXT NOT NULL, updated TEXT NOT NULL, status TEXT NOT NULL, name TEXT NOT NULL, phone TEXT NOT NULL, old_card TEXT NOT NULL, new_card TEXT, new_balance_cents INTEGER, source TEXT NOT NULL, note TEXT);
CREATE INDEX IF NOT EXISTS idx_cases_old ON cases(old_card); CREATE INDEX IF NOT EXISTS idx_cases_new ON cases(new_card);
CREATE UNIQUE INDEX IF NOT EXISTS idx_cases_pending_old ON cases(old_card) WHERE status='pending' AND source='current';
CREATE TABLE IF NOT EXISTS audit(id INTEGER PRIMARY KEY, at TEXT NOT NULL, admin_id INTEGER NOT NULL, action TEXT NOT NULL, case_id INTEGER NOT NULL, detail TEXT NOT NULL);");
        // CREATE TABLE IF NOT EXISTS leaves an existing cases table unchanged, so operator_name is
        // added here when the column list lacks it.
        using var columns=Command(db,"PRAGMA table_info(cases)");
        using var cr=columns.ExecuteReader();
        bool hasOperator=false;
        while(cr.Read()) if(cr.GetString(1)=="operator_name") hasOperator=true;
        cr.Close();
        if(!hasOperator) Execute(db,"ALTER TABLE cases ADD COLUMN operator_name TEXT");
        // Using case_id as the primary key allows at most one photo per case. The unique intake_id
        // stops one intake code from being attached to two cases.
        Execute(db,"CREATE TABLE IF NOT EXISTS case_photos(case_id INTEGER PRIMARY KEY REFERENCES cases(id), intake_id TEXT NOT NULL UNIQUE, captured TEXT NOT NULL, jpeg BLOB NOT NULL, sha256 TEXT NOT NULL)");
    }
    SqliteConnection Open()
    {
        // Encrypt the database with a dedicated key; never fall back to a plain SQLite file for fiduciary records.
        SQLitePCL.Batteries_V2.Init();
        var b = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false };
        var c = new SqliteConnection(b.ToString());
        c.Open();
        // The key is given as a raw hex blob, x'..', so SQLCipher uses it directly without
        // deriving it from a passphrase. Only a SQLCipher build answers cipher_version, so an
        // empty answer stops the program rather than using an unencrypted file. After that,
        // foreign keys are enabled and lock waits are set to 5 seconds.
        using var k = c.CreateCommand(); k.CommandText = "PRAGMA key = \"x'" + Convert.ToHexString(key) + "'\";"; k.ExecuteNonQuery(); k.CommandText = "PRAGMA cipher_version"; if (string.IsNullOrEmpty(k.ExecuteScalar()?.ToString())) throw new InvalidOperationException("SQLCipher unavailable; refusing unencrypted ledger"); k.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;"; k.ExecuteNonQuery();
        return c;
    }
    static void Execute(SqliteConnection db, string sql) { using var c = db.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
    /// <summary>
    /// A null value is sent as DBNull, so optional fields such as note are stored as SQL NULL. The
    /// caller disposes the command and attaches any transaction.
    /// </summary>
    static SqliteCommand Command(SqliteConnection db, string sql, params (string, object)[] values)
    {
        var c = db.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in values) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }
    /// <summary>
    /// Uses round-trip UTC text. That text is compared as an exact string for the updated checks
    /// and compared by text order for the created date filters in Search.
    /// </summary>
    static string Now() => DateTimeOffset.UtcNow.ToString("O");
    static void CheckCard(string card) { if (card.Length != 10 || !card.All(char.IsAsciiDigit)) throw new ArgumentException("卡号必须是10位数字"); }
    /// <summary>
    /// Lengths are checked before trimming, while callers store the trimmed values.
    /// </summary>
    static void CheckPerson(string name, string phone) { if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || string.IsNullOrWhiteSpace(phone) || phone.Length > 30) throw new ArgumentException("姓名或电话无效"); }
    /// <summary>
    /// Returns the trimmed name, and callers store that value. A null or blank name is rejected
    /// with the same message as an overlong one.
    /// </summary>
    static string CheckOperator(string name) { var value = name?.Trim(); if (string.IsNullOrWhiteSpace(value) || value.Length > 80) throw new ArgumentException("请填写实际补卡操作人（最多80字）"); return value; }
    static void CheckPin(string pin) { if (pin.Length < 6 || pin.Length > 16 || !pin.All(char.IsAsciiDigit)) throw new ArgumentException("PIN须为6至16位数字"); }
    /// <summary>
    /// PBKDF2-SHA256 with 210000 iterations gives 32 bytes, and each admin has a 16-byte random
    /// salt. The iteration count must stay the same, or stored hashes stop matching.
    /// </summary>
    static byte[] HashPin(string pin, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(pin, salt, 210000, HashAlgorithmName.SHA256, 32);
    public void CreateOwner(string card, string name, string pin)
    {
        // Succeeds only while admins is completely empty, because HasOwner checks for any row. No
        // audit entry is written for this first owner.
        lock(gate){CheckCard(card);CheckPin(pin);if(string.IsNullOrWhiteSpace(name))throw new ArgumentException("姓名不能为空");if(HasOwner)throw new InvalidOperationException("已有管理员");var salt=RandomNumberGenerator.GetBytes(16);using var db=Open();using var c=Command(db,"INSERT INTO admins(card,name,role,salt,pin_hash) VALUES($c,$n,'owner',$s,$h)",("$c",card),("$n",name),("$s",salt),("$h",HashPin(pin,salt)));c.ExecuteNonQuery();}
    }
    public void ResetEmptyOwner(string card, string name, string pin)
    {
        lock (gate)
        {
            CheckCard(card); CheckPin(pin);
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 80) throw new ArgumentException("管理员姓名无效");
            using var db = Open();
            using var tx = db.BeginTransaction();
            long cases, audits, admins, owners;
            using (var counts = Command(db, "SELECT (SELECT COUNT(*) FROM cases), (SELECT COUNT(*) FROM audit), (SELECT COUNT(*) FROM admins), (SELECT COUNT(*) FROM admins WHERE role='owner')"))
            {
                counts.Transaction = tx; using var r = counts.ExecuteReader(); r.Read();
                (cases, audits, admins, owners) = (r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3));
            }
            // Fresh means nobody was ever set up. For example, cases=0, audits=3, admins=1,
            // owners=1 is not fresh but passes, so the existing owner is overwritten. With
            // cases=0, audits=2, admins=0 the method throws, because there is logged history but
            // no owner.
            bool fresh = admins == 0 && owners == 0 && audits == 0;
            if (cases != 0 || (!fresh && (admins != 1 || owners != 1))) throw new InvalidOperationException($"台账有 {cases} 条补卡记录、{audits} 条操作日志、{admins} 位管理员（其中 {owners} 位主管理员）；不符合重设条件，数据未改动。");
            var salt = RandomNumberGenerator.GetBytes(16);
            // On the update path the failure counter and lockout are cleared too, so the reset
            // owner can log in at once.
            using var write = Command(db, fresh
                ? "INSERT INTO admins(card,name,role,salt,pin_hash) VALUES($c,$n,'owner',$s,$h)"
                : "UPDATE admins SET card=$c,name=$n,salt=$s,pin_hash=$h,failed=0,lock_until=NULL WHERE role='owner'",
                ("$c",card),("$n",name.Trim()),("$s",salt),("$h",HashPin(pin,salt)));
            write.Transaction = tx;
            // The counts and this write share one transaction, and exactly one row must change.
            // Otherwise the transaction is disposed without commit and rolls back.
            if (write.ExecuteNonQuery() != 1) throw new InvalidOperationException("管理员资料发生变化，操作已取消。");
            tx.Commit();
        }
    }
    public void AddAdmin(long actor, AddAdminRequest input)
    {
        // The insert and last_insert_rowid run as one command. The audit row uses case id 0
        // because it concerns no case. A card already in admins breaks the UNIQUE constraint, and
        // that SqliteException reaches the caller.
        lock(gate){CheckCard(input.Card);CheckPin(input.Pin);if(string.IsNullOrWhiteSpace(input.Name))throw new ArgumentException("姓名不能为空");var salt=RandomNumberGenerator.GetBytes(16);using var db=Open();using var tx=db.BeginTransaction();using var c=Command(db,"INSERT INTO admins(card,name,role,salt,pin_hash) VALUES($c,$n,'admin',$s,$h); SELECT last_insert_rowid();",("$c",input.Card),("$n",input.Name.Trim()),("$s",salt),("$h",HashPin(input.Pin,salt)));c.Transaction=tx;var id=(long)c.ExecuteScalar();Log(db,tx,actor,"add_admin",0,$"admin #{id}");tx.Commit();}
    }
    public Admin Authenticate(string card, string pin)
    {
        lock (gate)
        {
            using var db = Open();
            using var c = Command(db, "SELECT id,name,role,salt,pin_hash,failed,lock_until FROM admins WHERE card=$c", ("$c", card));
            using var r = c.ExecuteReader();
            // An unknown card returns null without touching any counter.
            if (!r.Read()) return null;
            var id = r.GetInt64(0);
            // While lock_until lies in the future, the PIN is not checked and the counter stays
            // the same. A lock_until value that does not parse counts as no lock.
            if (!r.IsDBNull(6) && DateTimeOffset.TryParse(r.GetString(6), out var until) && until > DateTimeOffset.UtcNow) return null;
            var salt = (byte[])r[3];
            var ok = CryptographicOperations.FixedTimeEquals(HashPin(pin, salt), (byte[])r[4]);
            var failed = r.GetInt32(5);
            // The reader is closed before the update runs on the same connection.
            r.Close();
            // A success resets the counter. A failure adds one, and from the fifth consecutive
            // failure onward each failure sets a 15-minute lock. For example, with failed=4 a
            // wrong PIN stores 5 and locks the admin. Once the lock expires the next wrong PIN
            // stores 6 and locks again.
            using var update = Command(db, ok ? "UPDATE admins SET failed=0,lock_until=NULL WHERE id=$id" : "UPDATE admins SET failed=$f,lock_until=$u WHERE id=$id", ("$id", id), ("$f", ok ? 0 : failed + 1), ("$u", ok || failed + 1 < 5 ? null : DateTimeOffset.UtcNow.AddMinutes(15).ToString("O")));
            update.ExecuteNonQuery();
            // Name and role are read again by id with separate queries on the same connection.
            return ok ? new Admin(id, GetAdminName(db, id), GetAdminRole(db, id)) : null;
        }
    }
    static string GetAdminName(SqliteConnection db, long id) { using var c = Command(db, "SELECT name FROM admins WHERE id=$id", ("$id", id)); return (string)c.ExecuteScalar(); }
    static string GetAdminRole(SqliteConnection db, long id) { using var c = Command(db, "SELECT role FROM admins WHERE id=$id", ("$id", id)); return (string)c.ExecuteScalar(); }
    /// <summary>
    /// The token is 32 random bytes written as 64 hex characters.
    /// </summary>
    public string NewSession(long id) { lock (gate) { var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); sessions[t] = (id, DateTime.UtcNow); return t; } }
    /// <summary>
    /// Sessions expire after 15 idle minutes, and each successful lookup restarts that window. Name
    /// and role are read from the database every time, so changes to them take effect on the next
    /// request.
    /// </summary>
    public Admin GetSession(string token) { lock (gate) { if (token == null || !sessions.TryGetValue(token, out var s)) return null; if (DateTime.UtcNow - s.last > TimeSpan.FromMinutes(15)) { sessions.Remove(token); return null; } sessions[token] = (s.id, DateTime.UtcNow); using var db = Open(); return new Admin(s.id, GetAdminName(db, s.id), GetAdminRole(db, s.id)); } }
    public void DropSession(string token) { lock (gate) if (token != null) sessions.Remove(token); }
    public CaseRow CreateCase(long admin, CreateCaseRequest input, StagedPhoto photo = null)
    {
        lock (gate)
        {
            CheckPerson(input.Name, input.Phone); CheckCard(input.OldCard);
            if (input.IntakeId != null)
            {
                // These checks run only when an intake id is given. The staged photo must carry
                // the same id, must not have expired, and must match the trimmed name, trimmed
                // phone and exact old card. Historical entries cannot carry a photo.
                if (photo == null || photo.Id != input.IntakeId || photo.Expires <= DateTimeOffset.UtcNow || photo.Name != input.Name.Trim() || photo.Phone != input.Phone.Trim() || photo.OldCard != input.OldCard || input.Source == "historical") throw new ArgumentException("照片与本次顾客资料不一致或已过期，请重新扫码核对。");
            }
            using var db = Open(); using var tx = db.BeginTransaction(); var now = Now();
            // Any source other than "historical" is stored as 'current'. Only 'current' rows fall
            // under the unique pending-per-card index.
            using var c = Command(db, "INSERT INTO cases(created,updated,status,name,phone,old_card,source,note) VALUES($t,$t,'pending',$n,$p,$o,$s,$note); SELECT last_insert_rowid();", ("$t", now), ("$n", input.Name.Trim()), ("$p", input.Phone.Trim()), ("$o", input.OldCard), ("$s", input.Source == "historical" ? "historical_unverified" : "current"), ("$note", input.Note));
            // Error code 19 is SQLite's constraint failure. Here it is read as the
            // pending-duplicate index and reported to the user.
            c.Transaction = tx; long id; try { id = (long)c.ExecuteScalar(); } catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { throw new ArgumentException("该旧卡已有待完成记录，请先查询核对，勿重复登记"); }
            if (photo != null)
            {
                // The hex SHA-256 is stored with the JPEG and written to the audit log, so the
                // kept image can be matched against the logged hash later.
                var sha = Convert.ToHexString(SHA256.HashData(photo.Jpeg));
                using var pc = Command(db, "INSERT INTO case_photos(case_id,intake_id,captured,jpeg,sha256) VALUES($id,$intake,$captured,$jpeg,$hash)", ("$id", id), ("$intake", photo.Id), ("$captured", photo.CapturedAt), ("$jpeg", photo.Jpeg), ("$hash", sha));
                pc.Transaction = tx;
                // A repeated intake_id fails here. Leaving without commit rolls back the case row
                // inserted above as well.
                try { pc.ExecuteNonQuery(); } catch (SqliteException ex) when (ex.SqliteErrorCode == 19) { throw new ArgumentException("该资料码已登记，请查询原记录，不要重复登记。"); }
                Log(db, tx, admin, "photo_retained", id, JsonSerializer.Serialize(new { photo.CapturedAt, Sha256 = sha, Protection = "replacement-photo-v1", PrivacyCheck = "camera_client_capture" }));
            }
            Log(db, tx, admin, "create", id, "pending");
            tx.Commit();
            // Reread on a new connection after commit, so the returned row shows the stored
            // values, including the photo time.
            return GetCase(id);
        }
    }
    public object GetPhoto(long admin,long id)
    {
        // Returns null when the case has no photo. Each view writes an audit row with the hash,
        // outside any transaction, and the JPEG is returned as Base64.
        lock(gate){using var db=Open();using var c=Command(db,"SELECT captured,jpeg,sha256 FROM case_photos WHERE case_id=$id",("$id",id));using var r=c.ExecuteReader();if(!r.Read())return null;var captured=r.GetString(0);var bytes=(byte[])r[1];var hash=r.GetString(2);r.Close();Log(db,null,admin,"photo_view",id,"sha256="+hash);return new {mime="image/jpeg",data=Convert.ToBase64String(bytes),captured,sha256=hash};}
    }
    public List<CaseRow> ImportHistorical(long admin, HistoricalImportRequest input)
    {
        // All rows are checked before anything is written, and they are then inserted in one
        // transaction, so one bad row stops the whole batch. Balances must be 0 to 1000000 with at
        // most two decimals and are stored as cents, so 12.34 becomes 1234. These rows are exempt
        // from the pending-card index.
        lock(gate){if(input.Rows==null||input.Rows.Count<1||input.Rows.Count>100)throw new ArgumentException("每次只能导入1至100条已人工修正的资料");foreach(var r in input.Rows){CheckPerson(r.Name,r.Phone);CheckCard(r.OldCard);CheckCard(r.NewCard);if(r.NewBalance<0||r.NewBalance>1000000||decimal.Round(r.NewBalance,2)!=r.NewBalance)throw new ArgumentException("历史余额无效");}using var db=Open();using var tx=db.BeginTransaction();var ids=new List<long>();foreach(var r in input.Rows){var now=Now();using var c=Command(db,"INSERT INTO cases(created,updated,status,name,phone,old_card,new_card,new_balance_cents,source,note) VALUES($t,$t,'pending',$n,$p,$o,$new,$b,'historical_unverified',$note); SELECT last_insert_rowid();",("$t",now),("$n",r.Name.Trim()),("$p",r.Phone.Trim()),("$o",r.OldCard),("$new",r.NewCard),("$b",decimal.ToInt64(r.NewBalance*100)),("$note",r.Note));c.Transaction=tx;var id=(long)c.ExecuteScalar();ids.Add(id);Log(db,tx,admin,"historical_import",id,"OCR/manual draft; unverified");}tx.Commit();return ids.Select(id=>GetCase(id)).ToList();}
    }
    public CaseRow VerifyHistorical(long admin,long id,CompleteCaseRequest input)
    {
        // The stored draft's new card and balance must equal the values entered. Any difference
        // must first go through CorrectCase. The case is read outside the transaction, and the
        // UPDATE repeats the pending and updated conditions so a concurrent change makes it touch
        // no rows.
        lock(gate){var c=GetCase(id)??throw new ArgumentException("记录不存在");if(c.Source!="historical_unverified"||c.Status!="pending")throw new ArgumentException("不是待核实的历史记录");if(!input.SourceSystemVerified)throw new ArgumentException("必须核对纸本与原系统换卡记录");CheckCard(input.NewCard);if(c.NewCard!=input.NewCard||c.NewBalance!=input.NewBalance)throw new ArgumentException("历史新卡和余额与核对值不一致；请先留痕更正");using var db=Open();using var tx=db.BeginTransaction();using var w=Command(db,"UPDATE cases SET status='complete',source='historical_verified',updated=$t WHERE id=$id AND status='pending' AND updated=$old",("$t",Now()),("$id",id),("$old",input.ExpectedUpdated));w.Transaction=tx;if(w.ExecuteNonQuery()!=1)throw new InvalidOperationException("记录已被其他终端修改，请重新核对");Log(db,tx,admin,"historical_verified",id,"paper and source system checked");tx.Commit();return GetCase(id);}
    }
    public CaseRow CompleteCase(long admin, long id, CompleteCaseRequest input)
    {
        lock (gate)
        {
            CheckCard(input.NewCard); var operatorName = CheckOperator(input.OperatorName);
            if (!input.SourceSystemVerified) throw new ArgumentException("须确认已在原系统换卡并核对余额");
            // Rounding to two places detects extra precision. For example, 12.345 rounds to 12.35,
            // which differs, so the value is rejected.
            if (input.NewBalance < 0 || input.NewBalance > 1000000 || decimal.Round(input.NewBalance, 2) != input.NewBalance) throw new ArgumentException("余额无效");
            using var db = Open(); using var tx = db.BeginTransaction();
            var c = GetCase(id) ?? throw new ArgumentException("记录不存在"); 
            // Historical drafts can only be completed through VerifyHistorical.
            if (c.Status != "pending" || c.Source == "historical_unverified") throw new ArgumentException("仅已核对的待办可完成");
            // ExpectedUpdated must equal the stored updated text exactly. If another terminal
            // changed the case after it was read, no row matches.
            using var update = Command(db, "UPDATE cases SET status='complete',new_card=$n,new_balance_cents=$b,operator_name=$operator,updated=$t WHERE id=$id AND status='pending' AND updated=$old", ("$n", input.NewCard), ("$b", decimal.ToInt64(input.NewBalance * 100)), ("$operator", operatorName), ("$t", Now()), ("$id", id), ("$old", input.ExpectedUpdated));
            update.Transaction = tx;
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("记录已被其他终端修改，请重新打开记录核对");
            // The balance is logged in its decimal form, while the table keeps cents.
            Log(db, tx, admin, "complete", id, JsonSerializer.Serialize(new { input.NewCard, input.NewBalance, input.SourceSystemVerified, OperatorName = operatorName }));
            tx.Commit();
            return GetCase(id);
        }
    }
    public CaseRow CorrectCase(long admin, long id, CorrectCaseRequest input)
    {
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Trim().Length < 4) throw new ArgumentException("更正原因至少4字");
            // The field name is put straight into the SQL text below, so only these column names
            // are accepted.
            string[] fields = ["name", "phone", "old_card", "new_card", "new_balance_cents", "note", "operator_name"];
            if (!fields.Contains(input.Field)) throw new ArgumentException("字段不允许更正");
            var c = GetCase(id) ?? throw new ArgumentException("记录不存在");
            if (input.Field.EndsWith("card")) CheckCard(input.Value);
            // The changed field is validated together with the other field's current value,
            // because CheckPerson needs both.
            if (input.Field is "name" or "phone") CheckPerson(input.Field == "name" ? input.Value : c.Name, input.Field == "phone" ? input.Value : c.Phone);
            if (input.Field == "note" && input.Value.Length > 500) throw new ArgumentException("备注过长");
            // The operator can only be corrected on completed cases, since completion is what
            // records it.
            if (input.Field == "operator_name") { CheckOperator(input.Value); if (c.Status != "complete") throw new ArgumentException("待办尚未完成，不能更正补卡操作人"); }
            if (input.Field == "new_balance_cents" && (!decimal.TryParse(input.Value, out var balance) || balance < 0 || balance > 1000000 || decimal.Round(balance, 2) != balance)) throw new ArgumentException("金额无效");
            using var db = Open(); using var tx = db.BeginTransaction();
            // The previous value is kept for the audit entry. Balances are shown as cents divided
            // back out with two decimals.
            var old = input.Field switch { "name" => c.Name, "phone" => c.Phone, "old_card" => c.OldCard, "new_card" => c.NewCard, "new_balance_cents" => c.NewBalance?.ToString("F2"), "operator_name" => c.OperatorName, _ => c.Note };
            // Balances are stored as cents, for example 7.5 becomes 750, and other values are
            // trimmed. The audit entry records the untrimmed input.
            object value = input.Field == "new_balance_cents" ? decimal.ToInt64(decimal.Parse(input.Value) * 100) : input.Value.Trim();
            // Unlike completion, this update does not check status, so pending and completed cases
            // can both be corrected.
            using var update = Command(db, $"UPDATE cases SET {input.Field}=$v,updated=$t WHERE id=$id AND updated=$old", ("$v", value), ("$t", Now()), ("$id", id), ("$old", input.ExpectedUpdated));
            update.Transaction = tx;
            if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("记录已被其他终端修改，请重新打开记录核对");
            Log(db, tx, admin, "correct", id, JsonSerializer.Serialize(new { input.Field, old, @new = input.Value, input.Reason }));
            tx.Commit();
            return GetCase(id);
        }
    }
    /// <summary>
    /// Reads without taking gate. The subquery adds the photo's capture time, or NULL when there is
    /// no photo.
    /// </summary>
    public CaseRow GetCase(long id)
    {
        using var db = Open();
        using var c = Command(db, "SELECT id,created,updated,status,name,phone,old_card,new_card,new_balance_cents,source,note,operator_name,(SELECT captured FROM case_photos WHERE case_id=cases.id) FROM cases WHERE id=$id", ("$id", id));
        using var r = c.ExecuteReader();
        return r.Read() ? ReadCase(r) : null;
    }
    static CaseRow ReadCase(SqliteDataReader r)
    {
        // Cents become decimal, so 1234 becomes 12.34. Column 12 is the photo capture time from
        // the subquery.
        var id = r.GetInt64(0); var created = r.GetString(1); var updated = r.GetString(2); var status = r.GetString(3); var name = r.GetString(4); var phone = r.GetString(5); var old = r.GetString(6); var @new = r.IsDBNull(7) ? null : r.GetString(7); decimal? bal = r.IsDBNull(8) ? null : r.GetInt64(8) / 100m;
        return new CaseRow(id, created, updated, status, name, phone, old, @new, bal, r.GetString(9), r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11), r.IsDBNull(12) ? null : r.GetString(12));
    }
    public List<CaseRow> Search(string q, string status, string from, string to)
    {
        // A parsable to-date D becomes D+1, and the query keeps created text that sorts before it,
        // so all of day D is included. A to-date that does not parse gives an empty bound, which
        // means no upper limit. The from value is compared as given.
        string exclusiveTo=System.DateOnly.TryParse(to,out var toDate)?toDate.AddDays(1).ToString("yyyy-MM-dd"):string.Empty;
        // Percent and underscore in the search text are escaped with backslash so they match
        // themselves. An empty search text matches every row. Results are newest first and capped
        // at 1000 rows.
        using var db = Open(); using var c = Command(db, "SELECT id,created,updated,status,name,phone,old_card,new_card,new_balance_cents,source,note,operator_name,(SELECT captured FROM case_photos WHERE case_id=cases.id) FROM cases WHERE ($q='' OR name LIKE $like ESCAPE '\\' OR phone LIKE $like ESCAPE '\\' OR old_card LIKE $like ESCAPE '\\' OR new_card LIKE $like ESCAPE '\\' OR operator_name LIKE $like ESCAPE '\\') AND ($s='' OR status=$s) AND ($from='' OR created >= $from) AND ($to='' OR created < $to) ORDER BY id DESC LIMIT 1000", ("$q", q ?? ""), ("$like", "%" + (q ?? "").Replace("%", "\\%").Replace("_", "\\_") + "%"), ("$s", status ?? ""), ("$from", from ?? ""), ("$to", exclusiveTo));
        using var r = c.ExecuteReader(); var list = new List<CaseRow>(); while (r.Read()) list.Add(ReadCase(r)); return list;
    }
    /// <summary>
    /// Entries come back in insertion order by id. Rows written with case id 0, such as add_admin,
    /// never appear here.
    /// </summary>
    public object Audit(long id) { using var db = Open(); using var c = Command(db, "SELECT at,admin_id,action,detail FROM audit WHERE case_id=$id ORDER BY id", ("$id", id)); using var r = c.ExecuteReader(); var list = new List<object>(); while (r.Read()) list.Add(new { at = r.GetString(0), admin = r.GetInt64(1), action = r.GetString(2), detail = r.GetString(3) }); return list; }
    public void Log(long admin, string action, long id, string detail) { lock (gate) { using var db = Open(); Log(db, null, admin, action, id, detail); } }
    /// <summary>
    /// With a null transaction the insert commits by itself. Otherwise it joins the caller's
    /// transaction and commits or rolls back with it.
    /// </summary>
    static void Log(SqliteConnection db, SqliteTransaction tx, long admin, string action, long id, string detail) { using var c = Command(db, "INSERT INTO audit(at,admin_id,action,case_id,detail) VALUES($t,$a,$action,$id,$d)", ("$t", Now()), ("$a", admin), ("$action", action), ("$id", id), ("$d", detail)); c.Transaction = tx; c.ExecuteNonQuery(); }
    static string BackupPassphrase(string value)
    {
        // The same rule guards both Backup and Restore, so an archive can only be made or opened
        // with a phrase of at least 20 characters.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 20) throw new InvalidOperationException("未设置至少20字符的异机恢复口令");
        return value;
    }
    /// <summary>
    /// configured only reports whether a backup directory is set, not whether it can be reached.
    /// </summary>
    public object BackupStatus() => new { lastBackup, error = backupError, configured = !string.IsNullOrWhiteSpace(backupDir) };
    public void SetBackupFailure(string message) { backupError = message; }
    public void Backup()
    {
        // Configuration is checked before the lock. These errors are thrown without being recorded
        // in backupError.
        if (string.IsNullOrWhiteSpace(backupDir)) throw new InvalidOperationException("未配置异机备份目录"); var passphrase = BackupPassphrase(backupPassphrase);
        lock (gate)
        {
            try
            {
                // The share stays connected until this using scope ends, after the archive file is
                // closed.
                using var share = SmbBackupConnection.Open(backupDir, backupUser, backupPasswordProtected);
                if (!Directory.Exists(backupDir))
                    throw new InvalidOperationException("异机共享目录不可用，未创建本地替代备份");
                {
                    // A FULL checkpoint copies the WAL contents into ledger.db before the file is
                    // read as raw bytes.
                    using (var db = Open()) Execute(db, "PRAGMA wal_checkpoint(FULL)");
                    // The plaintext is the 32-byte ledger key followed by the encrypted database
                    // file, so the archive alone can rebuild both files.
                    var database = File.ReadAllBytes(dbPath); var plain = new byte[key.Length + database.Length]; key.CopyTo(plain, 0); database.CopyTo(plain, key.Length);
                    var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12);
                    // Each archive has a fresh salt and nonce. PBKDF2 with 600000 iterations turns
                    // the passphrase into the AES-GCM key.
                    var wrapKey = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 600000, HashAlgorithmName.SHA256, 32);
                    var cipher = new byte[plain.Length]; var tag = new byte[16]; using (var aes = new AesGcm(wrapKey, 16)) aes.Encrypt(nonce, plain, cipher, tag);
                    // The name includes milliseconds, and CreateNew refuses to overwrite an
                    // existing file.
                    var archivePath = Path.Combine(backupDir, $"ledger-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.xnrbackup");
                    using var file = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    // Layout: 8-byte magic, 16-byte salt, 12-byte nonce and 16-byte tag, which
                    // makes a 52-byte header, then the ciphertext. Restore reads the same offsets.
                    // Flush(true) asks the OS to write the file to disk.
                    file.Write("XNRBACK2"u8);file.Write(salt);file.Write(nonce);file.Write(tag);file.Write(cipher);file.Flush(true);
                    lastBackup = Now();
                    backupError = null;
                }
            }
            catch (Exception ex) { backupError = ex.Message; throw; }
        }
    }
    public static void Restore(string dir, string archive, string backupPassphrase)
    {
        var dbPath = Path.Combine(dir, "ledger.db"); var keyPath = Path.Combine(dir, "ledger.key");
        // Stops if either file already exists, so an existing ledger or key is not replaced.
        if (File.Exists(dbPath) || File.Exists(keyPath)) throw new InvalidOperationException("目标已有台账；为防覆盖，恢复已中止");
        var passphrase = BackupPassphrase(backupPassphrase);
        // 52 bytes is the header size. A shorter file or a different magic is rejected before
        // decryption.
        var bytes = File.ReadAllBytes(archive); if (bytes.Length < 52 || System.Text.Encoding.ASCII.GetString(bytes, 0, 8) != "XNRBACK2") throw new InvalidOperationException("备份格式无效");
        var salt = bytes.AsSpan(8,16); var nonce = bytes.AsSpan(24,12); var tag = bytes.AsSpan(36,16); var cipher = bytes.AsSpan(52);
        var wrapKey = Rfc2898DeriveBytes.Pbkdf2(passphrase.AsSpan(), salt, 600000, HashAlgorithmName.SHA256, 32);
        // AES-GCM checks the tag, so a wrong passphrase or a changed archive throws a
        // CryptographicException and nothing is written.
        var plain = new byte[cipher.Length]; using (var aes = new AesGcm(wrapKey, 16)) aes.Decrypt(nonce, cipher, tag, plain);
        // 48 bytes is the 32-byte key plus at least 16 bytes of database.
        if (plain.Length < 48) throw new InvalidOperationException("备份内容无效");
        var ledgerKey = plain.AsSpan(0,32).ToArray(); var ledgerBytes = plain.AsSpan(32).ToArray();
        // The database file is written first and the key file after it, in the same platform form
        // the constructor reads.
        File.WriteAllBytes(dbPath, ledgerBytes);
        File.WriteAllBytes(keyPath, OperatingSystem.IsWindows() ? ProtectedData.Protect(ledgerKey, null, DataProtectionScope.LocalMachine) : System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(ledgerKey)));
        // Building a store opens the restored file with the restored key. Open's cipher check
        // fails if they do not match, and the schema and column migrations are applied.
        _ = new LedgerStore(dir, null, backupPassphrase);
    }
}

/// <summary>
/// Keeps the backup share connected while an archive is written. On Windows with a user set it
/// connects the UNC share of the target with that user; otherwise the target is a folder the
/// machine already reaches and nothing is connected.
/// </summary>
internal sealed class SmbBackupConnection : IDisposable
{
    readonly string share;
    SmbBackupConnection(string share) { this.share = share; }
    public static SmbBackupConnection Open(string target, string user, string passwordProtected)
    {
        // Off Windows, or with no user set, the connection has a null share, so Dispose does
        // nothing.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(user)) return new SmbBackupConnection(null);
        // \\host\share\folder connects as \\host\share.
        var parts = target.TrimStart('\\').Split('\\');
        // Only UNC targets with at least host and share parts are accepted when a user is set.
        if (!target.StartsWith(@"\\") || parts.Length < 2) throw new InvalidOperationException(@"异机备份目录须为 \\主机\共享 路径");
        var share = $@"\\{parts[0]}\{parts[1]}";
        // Type 1 is the Win32 disk resource type, and no local drive letter is mapped. A non-zero
        // result is the Win32 error code reported below.
        var result = WNetAddConnection2(new NetResource { Type = 1, RemoteName = share }, HostSecret.Read(passwordProtected, null), user, 0);
        if (result != 0) throw new InvalidOperationException($"无法连接异机共享目录（错误 {result}）");
        return new SmbBackupConnection(share);
    }
    /// <summary>
    /// Drops the connection made in Open, forcing it closed even if files are still open on it.
    /// </summary>
    public void Dispose() { if (share != null) WNetCancelConnection2(share, 0, true); }
    /// <summary>
    /// Fields must stay in the Win32 NETRESOURCE order, with Unicode strings, for the marshalled
    /// call to read them correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class NetResource { public int Scope, Type, DisplayType, Usage; public string LocalName, RemoteName, Comment, Provider; }
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] static extern int WNetAddConnection2(NetResource resource, string password, string user, int flags);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)] static extern int WNetCancelConnection2(string name, int flags, bool force);
}
