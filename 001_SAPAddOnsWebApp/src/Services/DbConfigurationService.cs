/*
 * Keeps connection settings in a local SQLite file: database servers, SAP Service Layer / DI API
 * targets, company display names and document templates. The constructor creates the tables and
 * applies numbered schema migrations once each, recorded in ConfigurationVersions. Passwords and
 * DI definitions are encrypted with one Data Protection protector, so every reader and writer here
 * must share it. The save methods replace whole tables inside a transaction after checking the
 * whole batch. The resolve methods turn a chosen target row into a ready connection, adding the
 * signed-in SAP user's credentials for Service Layer calls.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using SAP_AddOns_WebApp.Models;

namespace SAP_AddOns_WebApp.Services;

public sealed class DbConfigurationService
{
    private readonly string _connectionString;
    private readonly string _path;
    /// <summary>
    /// Values protected here can only be unprotected by a protector created with the same purpose
    /// string, so changing that string makes every stored password and DI definition unreadable.
    /// </summary>
    private readonly IDataProtector _protector;
    /// <summary>
    /// Read on every ResolveServiceLayer call, so the host can switch DI API rows off at runtime by
    /// replacing the delegate; the default allows them.
    /// </summary>
    public Func<bool> ServiceLayerOnly { get; set; } = () => false;
    public DbConfigurationService(IWebHostEnvironment environment,IConfiguration configuration,IDataProtectionProvider protection)
    {
        // The directory must exist before SQLite opens the file; _path is kept so
        // ForgetSapPasswords can place its backup copy beside the settings file.
        var file=AppDataLocation.SettingsPath(configuration,environment); _path=file;Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        _connectionString=new SqliteConnectionStringBuilder{DataSource=file}.ToString();
        _protector=protection.CreateProtector("SAPAddOns.ConnectionPasswords.v1");
        using var c=Open();
        using var command=c.CreateCommand();
        // IF NOT EXISTS makes the schema step a no-op on an existing file. DbTargets is only still
        // created so that migration 2 has a source table to copy from.
        command.CommandText="""
CREATE TABLE IF NOT EXISTS ConfigurationVersions (Version INTEGER PRIMARY KEY);
CREATE TABLE IF NOT EXISTS DbConnections (Id TEXT PRIMARY KEY, Position INTEGER, DbType TEXT, Environment TEXT, Name TEXT, Host TEXT, UserName TEXT, Password TEXT);
CREATE TABLE IF NOT EXISTS ServiceLayers (Id TEXT PRIMARY KEY, Position INTEGER, DbConfigurationId TEXT, Environment TEXT, Host TEXT, SchemaName TEXT, Url TEXT, UserName TEXT, Password TEXT);
CREATE TABLE IF NOT EXISTS SapDiConfigurations (Id TEXT PRIMARY KEY, Method TEXT NOT NULL, Definition TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS DocumentTemplates (TemplateKey TEXT PRIMARY KEY, Definition TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS DbTargets (Position INTEGER PRIMARY KEY, Environment TEXT NOT NULL, Name TEXT NOT NULL, Host TEXT NOT NULL, Project TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS CompanyNames (Host TEXT NOT NULL, SchemaName TEXT NOT NULL, Name TEXT NOT NULL, PRIMARY KEY (Host, SchemaName));
""";command.ExecuteNonQuery();
        // Each migration checks for its own version row, so it runs at most once per file, in
        // order 2, 3, 4, 5.
        command.CommandText="SELECT COUNT(*) FROM ConfigurationVersions WHERE Version=2";
        if(Convert.ToInt32(command.ExecuteScalar())==0)
        {
            using var transaction=c.BeginTransaction();command.Transaction=transaction;
            // The INSERTs have no column lists and rely on ServiceLayers and DbConnections having
            // only their original columns, which holds because migrations 3 and 4 add columns
            // later. Each old DbTargets row becomes one HANA connection and one Service Layer row
            // with the same Environment and Host, with Name going into SchemaName. The UPDATE then
            // links each pair, and LIMIT 1 picks one when duplicates exist. On a new file
            // DbTargets is empty, so only the version row is written.
            command.CommandText="""
INSERT INTO ServiceLayers SELECT lower(hex(randomblob(16))), Position, '', Environment, Host, Name, '', '', '' FROM DbTargets;
INSERT INTO DbConnections SELECT lower(hex(randomblob(16))), Position, 'HANA', Environment, Name, Host, '', '' FROM DbTargets;
UPDATE ServiceLayers SET DbConfigurationId = (
    SELECT Id FROM DbConnections d WHERE d.Environment = ServiceLayers.Environment
    AND d.Host = ServiceLayers.Host AND d.Name = ServiceLayers.SchemaName LIMIT 1
);
DELETE FROM DbTargets;
INSERT INTO ConfigurationVersions VALUES (2);
""";command.ExecuteNonQuery();transaction.Commit();
        }
        // The previous transaction has been disposed, so the command is detached from it before
        // being reused.
        command.Transaction=null;command.CommandText="SELECT COUNT(*) FROM ConfigurationVersions WHERE Version=3";
        if(Convert.ToInt32(command.ExecuteScalar())==0)
        {
            using var transaction=c.BeginTransaction();command.Transaction=transaction;
            command.CommandText="SELECT COUNT(*) FROM pragma_table_info('DbConnections') WHERE name='TrustServerCertificate'";
            // The column check keeps the ALTER from failing on a duplicate column if the column
            // already exists while version 3 is not yet recorded. Existing database connections
            // get 0, so certificate trust stays off.
            if(Convert.ToInt32(command.ExecuteScalar())==0){command.CommandText="ALTER TABLE DbConnections ADD COLUMN TrustServerCertificate INTEGER NOT NULL DEFAULT 0";command.ExecuteNonQuery();}
            command.CommandText="INSERT INTO ConfigurationVersions VALUES (3)";command.ExecuteNonQuery();transaction.Commit();
        }
        command.Transaction=null;command.CommandText="SELECT COUNT(*) FROM ConfigurationVersions WHERE Version=4";
        if(Convert.ToInt32(command.ExecuteScalar())==0)
        {
            using var transaction=c.BeginTransaction();command.Transaction=transaction;
            command.CommandText="SELECT COUNT(*) FROM pragma_table_info('ServiceLayers') WHERE name='TrustServerCertificate'";
            // Existing Service Layer rows get 1 as their default, unlike database connections in
            // migration 3.
            if(Convert.ToInt32(command.ExecuteScalar())==0){command.CommandText="ALTER TABLE ServiceLayers ADD COLUMN TrustServerCertificate INTEGER NOT NULL DEFAULT 1";command.ExecuteNonQuery();}
            command.CommandText="INSERT INTO ConfigurationVersions VALUES (4)";command.ExecuteNonQuery();transaction.Commit();
        }
        command.Transaction=null;command.CommandText="SELECT COUNT(*) FROM ConfigurationVersions WHERE Version=5";
        // Migration 5 commits its own version row inside ForgetSapPasswords.
        if(Convert.ToInt32(command.ExecuteScalar())==0) ForgetSapPasswords(c);
    }
    /// <summary>
    /// Erases stored SAP logins: Service Layer user names and passwords, the SharedSapLogins table,
    /// and the credential fields inside each DI definition. A backup copy is taken first when
    /// anything would be lost, and version 5 is recorded in the same transaction as the erase.
    /// </summary>
    private void ForgetSapPasswords(SqliteConnection connection)
    {
        using var command=connection.CreateCommand();
        var methods=new List<(string Id,DiApiConfiguration Definition)>();
        command.CommandText="SELECT Id, Definition FROM SapDiConfigurations";
        // Definitions that cannot be unprotected are skipped, so those rows are neither counted
        // nor rewritten below.
        using(var methodReader=command.ExecuteReader()) while(methodReader.Read()) try{methods.Add((methodReader.GetString(0),
            JsonSerializer.Deserialize<DiApiConfiguration>(_protector.Unprotect(methodReader.GetString(1)))??new()));}catch(CryptographicException){}
        // The table may not exist, and naming a missing table in the count query would make it
        // fail, so its presence is tested first.
        command.CommandText="SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SharedSapLogins'";
        bool hasShared=Convert.ToInt32(command.ExecuteScalar())>0;
        command.CommandText="SELECT (SELECT COUNT(*) FROM ServiceLayers WHERE UserName<>'' OR Password<>'')"
            +(hasShared?" + (SELECT COUNT(*) FROM SharedSapLogins)":"");
        // A backup is needed if any Service Layer row still has a user or password, any shared
        // login row exists, or any decoded DI definition uses a login mode other than SAP_CLIENT
        // or carries a user or password.
        bool saved=Convert.ToInt32(command.ExecuteScalar())>0||methods.Any(x=>x.Definition.LoginMode!="SAP_CLIENT"
            ||x.Definition.UserName.Length>0||x.Definition.Password.Length>0);
        if(saved)
        {
            // The copy is named with a local timestamp to the second and written before the
            // transaction starts, because SQLite does not allow VACUUM inside a transaction.
            string copy=Path.Combine(Path.GetDirectoryName(_path)!,$"settings-truoc-xoa-mat-khau-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            command.CommandText="VACUUM INTO $copy";command.Parameters.AddWithValue("$copy",copy);command.ExecuteNonQuery();command.Parameters.Clear();
        }
        using var transaction=connection.BeginTransaction();
        command.Transaction=transaction;
        command.CommandText="UPDATE ServiceLayers SET UserName='', Password=''; DROP TABLE IF EXISTS SharedSapLogins";
        command.ExecuteNonQuery();
        foreach(var row in methods)
        {
            // A copy of the definition is made with the login fields blanked and LoginMode forced
            // to SAP_CLIENT, so each rewritten row passes the SAP_CLIENT check applied by
            // SaveServiceLayers.
            var id=row.Id;var definition=row.Definition with{LoginMode="SAP_CLIENT",UserName="",Password="",SldServer="",
                LicenseServer="",HasPassword=false,HasUiConnectionString=false};
            command.Parameters.Clear();command.CommandText="UPDATE SapDiConfigurations SET Definition=$definition WHERE Id=$id";
            command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$definition",
                _protector.Protect(JsonSerializer.Serialize(definition)));command.ExecuteNonQuery();
        }
        command.Parameters.Clear();command.CommandText="INSERT INTO ConfigurationVersions VALUES (5)";command.ExecuteNonQuery();
        transaction.Commit();
    }
    /// <summary>
    /// Each call opens a new connection, and callers dispose it.
    /// </summary>
    private SqliteConnection Open(){var c=new SqliteConnection(_connectionString);c.Open();return c;}
    /// <summary>
    /// HasPassword comes from the stored ciphertext, so callers can tell a password exists without
    /// seeing it. Plain text is unprotected only when secrets is true and something is stored;
    /// otherwise Password is empty. Rows come back in saved Position order.
    /// </summary>
    public List<DbConfiguration> GetDatabases(bool secrets=false)
    {
        using var c=Open();using var command=c.CreateCommand();
        command.CommandText="SELECT Id,DbType,Environment,Name,Host,UserName,Password,TrustServerCertificate FROM DbConnections ORDER BY Position";
        using var reader=command.ExecuteReader();var rows=new List<DbConfiguration>();
        while(reader.Read())rows.Add(new(){Id=reader.GetString(0),DbType=reader.GetString(1),Environment=reader.GetString(2),Name=reader.GetString(3),
            Host=reader.GetString(4),UserName=reader.GetString(5),HasPassword=reader.GetString(6).Length>0,
            Password=secrets&&reader.GetString(6).Length>0?_protector.Unprotect(reader.GetString(6)):"",TrustServerCertificate=reader.GetInt64(7)!=0});
        return rows;
    }
    public List<ServiceLayerConfiguration> GetServiceLayers(bool secrets=false)
    {
        using var c=Open();using var command=c.CreateCommand();
        command.CommandText="SELECT Id,DbConfigurationId,Environment,Host,SchemaName,Url,UserName,Password,TrustServerCertificate FROM ServiceLayers ORDER BY Position";
        using var reader=command.ExecuteReader();var rows=new List<ServiceLayerConfiguration>();
        while(reader.Read())rows.Add(new(){Id=reader.GetString(0),DbConfigurationId=reader.GetString(1),Environment=reader.GetString(2),Host=reader.GetString(3),
            SchemaName=reader.GetString(4),Url=reader.GetString(5),UserName=reader.GetString(6),HasPassword=reader.GetString(7).Length>0,
            Password=secrets&&reader.GetString(7).Length>0?_protector.Unprotect(reader.GetString(7)):"",TrustServerCertificate=reader.GetInt64(8)!=0});
        // The first reader is closed before the same command is given new text and executed again.
        reader.Close();
        command.CommandText="SELECT Id,Method,Definition FROM SapDiConfigurations";
        using var diReader=command.ExecuteReader();
        // DI definitions are matched to Service Layer rows by shared Id. Definitions with no
        // matching row are ignored, and rows with no definition keep the model's defaults.
        while(diReader.Read())
        {
            var row=rows.FirstOrDefault(x=>x.Id==diReader.GetString(0));if(row is null)continue;
            row.ConnectionMethod=diReader.GetString(1);row.DiApi=JsonSerializer.Deserialize<DiApiConfiguration>(_protector.Unprotect(diReader.GetString(2)))??new();
            // The Has flags are set before the secret fields are blanked, so they still report
            // stored values when secrets is false.
            row.DiApi.HasPassword=row.DiApi.Password.Length>0;row.DiApi.HasUiConnectionString=row.DiApi.UiConnectionString.Length>0;
            if(!secrets){row.DiApi.Password="";row.DiApi.UiConnectionString="";}
        }
        return rows;
    }
    static string Clean(string? value)=>(value??"").Trim();
    /// <summary>
    /// Used on a whole batch: more than 500 entries, or two keys equal when case is ignored,
    /// rejects the save before anything is written.
    /// </summary>
    static void Validate(List<string> keys)
    {
        if(keys.Count>500)throw new ArgumentException("Tối đa 500 cấu hình.");
        if(keys.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=keys.Count)throw new ArgumentException("Cấu hình bị trùng.");
    }
    /// <summary>
    /// Replaces the whole DbConnections table with rows, in list order. A blank incoming password
    /// keeps the stored one for the same Id, so the edit form can leave passwords empty.
    /// </summary>
    public void SaveDatabases(List<DbConfiguration> rows)
    {
        var old=GetDatabases(true).ToDictionary(x=>x.Id);
        // A blank Id gets a new 32-character hex Guid, which is how new rows are added. DbType is
        // upper-cased before the HANA/SQL check.
        var clean=rows.Select(x=>x with{Id=Clean(x.Id).Length==0?Guid.NewGuid().ToString("N"):Clean(x.Id),Password=x.Password??"",DbType=Clean(x.DbType).ToUpperInvariant(),
            Environment=Clean(x.Environment),Name=Clean(x.Name),Host=Clean(x.Host),UserName=Clean(x.UserName)}).ToList();
        // Fields are joined with \0 so that Environment "A", Host "BC" and Environment "AB", Host
        // "C" give different keys. "DEV", "hana1", "SBO" and "dev", "HANA1", "sbo" count as
        // duplicates.
        Validate(clean.Select(x=>$"{x.Environment}\0{x.Host}\0{x.Name}").ToList());Validate(clean.Select(x=>x.Id).ToList());
        foreach(var row in clean)
        {
            if(row.DbType is not("HANA" or "SQL")||row.Environment.Length==0||row.Host.Length==0||row.UserName.Length==0)
                throw new ArgumentException("Nhập loại DB HANA/SQL, Environment, Host và Username.");
            if(row.Id.Length>100||row.Host.Length>512||row.Name.Length>256||row.UserName.Length>256||row.Environment.Length>100)
                throw new ArgumentException("Thông tin cấu hình quá dài.");
            // The earlier values come from GetDatabases(true), so the kept password is plain text
            // and is protected again on insert.
            row.Password=row.Password.Length>0?row.Password:old.GetValueOrDefault(row.Id)?.Password??"";
            if(row.Password.Length==0)throw new ArgumentException("Nhập password DB.");
            // Certificate trust is only kept for SQL rows; HANA rows are always saved with 0.
            row.TrustServerCertificate=row.DbType=="SQL"&&row.TrustServerCertificate;
        }
        // Delete and inserts share one transaction, so a failed insert leaves the previous rows in
        // place.
        using var c=Open();using var transaction=c.BeginTransaction();using var command=c.CreateCommand();command.Transaction=transaction;
        command.CommandText="DELETE FROM DbConnections";command.ExecuteNonQuery();
        for(int i=0;i<clean.Count;i++)
        {
            var row=clean[i];command.Parameters.Clear();
            command.CommandText="INSERT INTO DbConnections (Id,Position,DbType,Environment,Name,Host,UserName,Password,TrustServerCertificate) VALUES ($id,$position,$type,$environment,$name,$host,$user,$pass,$trust)";
            command.Parameters.AddWithValue("$id",row.Id);command.Parameters.AddWithValue("$position",i);command.Parameters.AddWithValue("$type",row.DbType);
            command.Parameters.AddWithValue("$environment",row.Environment);command.Parameters.AddWithValue("$name",row.Name);command.Parameters.AddWithValue("$host",row.Host);
            command.Parameters.AddWithValue("$user",row.UserName);command.Parameters.AddWithValue("$pass",_protector.Protect(row.Password));command.Parameters.AddWithValue("$trust",row.TrustServerCertificate==true?1:0);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Replaces the ServiceLayers and SapDiConfigurations tables together, one DI row per Service
    /// Layer row under the same Id. Service Layer and DI user names and passwords are never stored;
    /// ResolveServiceLayer adds credentials from the SAP session instead.
    /// </summary>
    public void SaveServiceLayers(List<ServiceLayerConfiguration> rows)
    {
        var old=GetServiceLayers(true).ToDictionary(x=>x.Id);
        // Only Ids from the current DbConnections table are accepted as links, so a link to a
        // deleted database row is rejected.
        var databaseIds=GetDatabases().Select(x=>x.Id).ToHashSet();
        var clean=rows.Select(x=>x with{Id=Clean(x.Id).Length==0?Guid.NewGuid().ToString("N"):Clean(x.Id),Password=x.Password??"",DbConfigurationId=Clean(x.DbConfigurationId),
            Environment=Clean(x.Environment),Host=Clean(x.Host),SchemaName=Clean(x.SchemaName),Url=Clean(x.Url),
            UserName=Clean(x.UserName)}).ToList();
        Validate(clean.Select(x=>$"{x.Environment}\0{x.Host}\0{x.SchemaName}").ToList());Validate(clean.Select(x=>x.Id).ToList());
        foreach(var row in clean)
        {
            if(row.Environment.Length==0||row.Host.Length==0||row.SchemaName.Length==0)
                throw new ArgumentException("Nhập Environment, Host và Schema Name.");
            if(row.Id.Length>100||row.Host.Length>512||row.SchemaName.Length>256||row.Url.Length>2048||row.UserName.Length>256||row.Environment.Length>100)
                throw new ArgumentException("Thông tin cấu hình quá dài.");
            if(row.DbConfigurationId.Length>0&&!databaseIds.Contains(row.DbConfigurationId))
                throw new ArgumentException("Máy chủ database dùng để đọc của kết nối không còn. Tải lại trang rồi chọn lại.");
            // Only absolute http/https URLs with no user info, query or fragment pass the check.
            if(row.Url.Length>0&&(!Uri.TryCreate(row.Url,UriKind.Absolute,out var url)||
                url.Scheme is not("http" or "https")||url.UserInfo.Length>0||url.Query.Length>0||url.Fragment.Length>0))
                throw new ArgumentException("URL Service Layer phải là HTTP/HTTPS hợp lệ, ví dụ https://server:50000/b1s/v1/.");
            if(row.Url.Length>0)row.Url=row.Url.TrimEnd('/')+"/";row.UserName="";row.Password="";
            row.ConnectionMethod=Clean(row.ConnectionMethod).ToUpperInvariant();
            if(row.ConnectionMethod is not("SERVICE_LAYER"or"DI_API"))throw new ArgumentException("Chọn Service Layer hoặc DI API.");
            row.DiApi??=new();row.DiApi.LoginMode=Clean(row.DiApi.LoginMode).ToUpperInvariant();
            // DI API chi con dung SAP Business One dang mo tren may nay: cac truong
            // dang nhap rieng (user/mat khau SAP ki luu) khong con duoc dung nua.
            if(row.DiApi.LoginMode!="SAP_CLIENT")
                throw new ArgumentException("DI API chỉ dùng SAP Business One đang mở trên máy này; đăng nhập DI API riêng (user / mật khẩu SAP lưu trong ứng dụng) không còn dùng. Tải lại trang rồi chọn Service Layer hoặc DI API – SAP đang mở.");
            // Any DbServerType outside this fixed list is rejected.
            if(!new[]{6,7,8,9,10,11,15,17}.Contains(row.DiApi.DbServerType))throw new ArgumentException("Loại DB DI API không hợp lệ.");
            row.DiApi.UserName="";row.DiApi.Password="";
            row.DiApi.SldServer="";row.DiApi.LicenseServer="";
            row.DiApi.UiConnectionString??="";
            if(row.DiApi.UiConnectionString.Length>8192)throw new ArgumentException("Thông tin DI API quá dài.");
            // As with database passwords, an empty UI connection string keeps the stored value for
            // the same Id.
            row.DiApi.UiConnectionString=row.DiApi.UiConnectionString.Length>0?row.DiApi.UiConnectionString
                :old.GetValueOrDefault(row.Id)?.DiApi.UiConnectionString??"";
        }
        using var c=Open();using var transaction=c.BeginTransaction();using var command=c.CreateCommand();command.Transaction=transaction;
        // Both tables are cleared in the transaction, so they are rewritten as one consistent set.
        command.CommandText="DELETE FROM ServiceLayers; DELETE FROM SapDiConfigurations";
        command.ExecuteNonQuery();
        for(int i=0;i<clean.Count;i++)
        {
            var row=clean[i];command.Parameters.Clear();
            command.CommandText="INSERT INTO ServiceLayers (Id,Position,DbConfigurationId,Environment,Host,SchemaName,Url,UserName,Password,TrustServerCertificate) VALUES ($id,$position,$db,$environment,$host,$schema,$url,$user,$pass,$trust)";
            command.Parameters.AddWithValue("$id",row.Id);command.Parameters.AddWithValue("$position",i);command.Parameters.AddWithValue("$db",row.DbConfigurationId);
            command.Parameters.AddWithValue("$environment",row.Environment);command.Parameters.AddWithValue("$host",row.Host);command.Parameters.AddWithValue("$schema",row.SchemaName);
            command.Parameters.AddWithValue("$url",row.Url);command.Parameters.AddWithValue("$user","");command.Parameters.AddWithValue("$pass","");command.Parameters.AddWithValue("$trust",row.TrustServerCertificate==true?1:0);command.ExecuteNonQuery();
        }
        foreach(var row in clean)
        {
            command.Parameters.Clear();command.CommandText="INSERT INTO SapDiConfigurations VALUES ($id,$method,$definition)";
            command.Parameters.AddWithValue("$id",row.Id);command.Parameters.AddWithValue("$method",row.ConnectionMethod);
            command.Parameters.AddWithValue("$definition",_protector.Protect(JsonSerializer.Serialize(row.DiApi!)));command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
    /// <summary>
    /// Builds the selectable target list from Service Layer rows without secrets. LoginMode is
    /// filled only for DI_API rows, and every entry starts unselected.
    /// </summary>
    public List<UdfSapTargetRow> GetTargets()=>GetServiceLayers().Select(x=>new UdfSapTargetRow{Environment=x.Environment,HOST=x.Host,Name=x.SchemaName,ConnectionMethod=x.ConnectionMethod,LoginMode=x.ConnectionMethod=="DI_API"?x.DiApi!.LoginMode:"",Selected=false}).ToList();
    /// <summary>
    /// Finds the stored row whose Environment, Host and SchemaName equal the target's when case is
    /// ignored; SaveServiceLayers rejects duplicate triples. DI_API rows come back as stored, with
    /// decrypted DI secrets. SERVICE_LAYER rows need a URL and get the session user added.
    /// </summary>
    public ServiceLayerConfiguration ResolveServiceLayer(UdfSapTargetRow target)
    {
        if(target is null)throw new InvalidOperationException("Chọn company trong cấu hình Service Layer.");
        var row=GetServiceLayers(true).SingleOrDefault(x=>Same(x.Environment,target.Environment)&&Same(x.Host,target.HOST)&&Same(x.SchemaName,target.Name))
            ?? throw new InvalidOperationException("Công ty chưa có trong Setting → Kết nối công ty SAP.");
        if(row.ConnectionMethod=="DI_API"&&ServiceLayerOnly())
            throw new InvalidOperationException("Bản dùng chung ghi và đọc SAP chỉ qua Service Layer, không dùng DI API. Đổi kết nối này sang Service Layer ở Setting → Kết nối công ty SAP.");
        if(row.ConnectionMethod=="SERVICE_LAYER"&&row.Url.Length==0)throw new InvalidOperationException("Điền địa chỉ Service Layer trong Setting → Kết nối công ty SAP.");
        return row.ConnectionMethod=="SERVICE_LAYER"?WithSignedInUser(row):row;
    }
    static ServiceLayerConfiguration WithSignedInUser(ServiceLayerConfiguration row)
    {
        // Credentials come from the current SAP session, not from the settings file. The returned
        // copy carries them, and the stored row is unchanged.
        var login=SapSessionContext.Current??throw new InvalidOperationException("Đăng nhập SAP để dùng Service Layer: phiên đăng nhập đã hết, đăng nhập lại.");
        var password=login.Password();
        // An empty password means the session has no SAP password to pass on, so Service Layer
        // access is refused.
        if(password.Length==0)throw new InvalidOperationException("Bạn đang đăng nhập bằng SAP đang mở trên máy này (không có mật khẩu SAP), nên chưa ghi / đọc được qua Service Layer. Bấm Đổi công ty, chọn kết nối Service Layer của công ty này và nhập mật khẩu SAP.");
        return row with{UserName=login.UserName,Password=password,HasPassword=true};
    }
    /// <summary>
    /// Keys are lower-cased, as SaveCompanyName also stores them, so lookups must use lower-cased
    /// host and schema.
    /// </summary>
    public Dictionary<(string Host,string Schema),string> GetCompanyNames()
    {
        using var c=Open();using var command=c.CreateCommand();command.CommandText="SELECT Host,SchemaName,Name FROM CompanyNames";
        using var reader=command.ExecuteReader();var names=new Dictionary<(string,string),string>();
        while(reader.Read())names[(reader.GetString(0).ToLowerInvariant(),reader.GetString(1).ToLowerInvariant())]=reader.GetString(2);
        return names;
    }
    public void SaveCompanyName(string host,string schema,string name)
    {
        // A blank name is ignored and does not clear an existing name.
        if(string.IsNullOrWhiteSpace(name))return;
        using var c=Open();using var command=c.CreateCommand();
        command.CommandText="INSERT INTO CompanyNames VALUES ($host,$schema,$name) ON CONFLICT(Host,SchemaName) DO UPDATE SET Name=excluded.Name";
        command.Parameters.AddWithValue("$host",host.Trim().ToLowerInvariant());command.Parameters.AddWithValue("$schema",schema.Trim().ToLowerInvariant());
        // The trimmed name is cut to 200 characters; the upsert replaces the name for an existing
        // host and schema pair.
        command.Parameters.AddWithValue("$name",name.Trim().Length>200?name.Trim()[..200]:name.Trim());command.ExecuteNonQuery();
    }
    /// <summary>
    /// Appends the row with an empty Id so SaveServiceLayers assigns a new one, then rewrites every
    /// row. Adding a triple that already exists fails validation. The saved row is found again by
    /// its triple and returned without secrets.
    /// </summary>
    public ServiceLayerConfiguration AddServiceLayer(ServiceLayerConfiguration row)
    {
        var rows=GetServiceLayers(true);rows.Add(row with{Id=""});SaveServiceLayers(rows);
        return GetServiceLayers().Last(x=>Same(x.Environment,row.Environment)&&Same(x.Host,row.Host)&&Same(x.SchemaName,row.SchemaName));
    }
    /// <summary>
    /// The target is resolved first, so a missing row, URL or session password throws before any
    /// client is created.
    /// </summary>
    public HttpClient CreateSapClient(UdfSapTargetRow target)=>SapTransport.CreateClient(ResolveServiceLayer(target));
    /// <summary>
    /// With no target, the settings must hold exactly one database connection. With a target, a
    /// Service Layer row linked by DbConfigurationId selects that connection; otherwise connections
    /// are matched on Environment and Host. For example, an unlinked target DEV/hana1 with two
    /// DEV/hana1 connections gives a count of 2 and throws.
    /// </summary>
    public SapConnectionSettings ResolveDatabase(UdfSapTargetRow? target)
    {
        var targets=GetDatabases(true);var layer=target==null?null:GetServiceLayers().SingleOrDefault(x=>Same(x.Environment,target.Environment)&&Same(x.Host,target.HOST)&&Same(x.SchemaName,target.Name));
        var rows=targets.Where(x=>target==null||(layer?.DbConfigurationId.Length>0?x.Id==layer.DbConfigurationId:Same(x.Environment,target.Environment)&&Same(x.Host,target.HOST))).ToList();
        if(rows.Count!=1)throw new InvalidOperationException("Chọn đúng kết nối DB trong cấu hình Service Layer (không có hoặc có nhiều kết nối phù hợp).");
        // The target's schema name replaces the connection's own Name as the database, and the
        // password is plain text from GetDatabases(true).
        var row=rows[0];return new SapConnectionSettings{DbType=row.DbType,Server=row.Host,Database=target?.Name??row.Name,
            UserName=row.UserName,Password=row.Password,TrustServerCertificate=row.TrustServerCertificate};
    }
    /// <summary>
    /// Every match in this class ignores case with ordinal comparison, matching the
    /// case-insensitive duplicate check in Validate.
    /// </summary>
    static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns null when no template has that key.
    /// </summary>
    public string? ReadDocumentTemplate(string key){using var c=Open();using var command=c.CreateCommand();command.CommandText="SELECT Definition FROM DocumentTemplates WHERE TemplateKey=$key";command.Parameters.AddWithValue("$key",key);return command.ExecuteScalar() as string;}
    /// <summary>
    /// Inserts, or replaces the existing definition for the same key.
    /// </summary>
    public void SaveDocumentTemplate(string key,string definition){using var c=Open();using var command=c.CreateCommand();command.CommandText="INSERT INTO DocumentTemplates VALUES ($key,$definition) ON CONFLICT(TemplateKey) DO UPDATE SET Definition=excluded.Definition";command.Parameters.AddWithValue("$key",key);command.Parameters.AddWithValue("$definition",definition);command.ExecuteNonQuery();}
}
