/*
 * Runs either a web host over a LedgerStore kept in a data directory or one of three one-shot
 * console commands (host certificate creation, restore, empty-owner reset), which exit without
 * starting the host. Each setting is read from an optional host-config.json in the data directory
 * first, then from an environment variable. One middleware adds no-store and content-security
 * headers, refuses plain HTTP from remote clients, and handles cross-origin preflight for
 * /api/embedded paths. Two route families share the same session table through GetSession: /api
 * routes authenticate with the ledger_session cookie, and /api/embedded routes with a bearer token
 * returned by the embedded login.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;

public class Program
{
 static void Main(string[] args)
 {
  // Content and web roots are pinned to the executable's directory, so wwwroot resolves the same
  // way whatever the process working directory is.
  var builder=WebApplication.CreateBuilder(new WebApplicationOptions{Args=args,ContentRootPath=AppContext.BaseDirectory,WebRootPath=Path.Combine(AppContext.BaseDirectory,"wwwroot")});
  // The environment variable overrides the default folder under common application data.
  var dataDir=Environment.GetEnvironmentVariable("MELTATRA_LEDGER_DATA")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MeltatraReplacementLedger");
  Directory.CreateDirectory(dataDir);
  // The file is optional, so when it is absent only environment variables and built-in defaults
  // apply; the directory is created first so the path exists.
  builder.Configuration.AddJsonFile(Path.Combine(dataDir,"host-config.json"),optional:true,reloadOnChange:false);
  var backupDir=builder.Configuration["MeltatraLedger:BackupDir"]??Environment.GetEnvironmentVariable("MELTATRA_LEDGER_BACKUP_DIR");
  // HostSecret.Read gets both the protected configuration value and a plain fallback, which comes
  // from configuration first and then the environment.
  var backupPassphrase=HostSecret.Read(builder.Configuration["MeltatraLedger:BackupPassphraseProtected"],builder.Configuration["MeltatraLedger:BackupPassphrase"]??Environment.GetEnvironmentVariable("MELTATRA_LEDGER_BACKUP_PASSPHRASE"));
  var backupUser=builder.Configuration["MeltatraLedger:BackupUser"];
  var backupPasswordProtected=builder.Configuration["MeltatraLedger:BackupPasswordProtected"];
  var tlsPath=builder.Configuration["MeltatraLedger:TlsPath"];
  var ocrPath=builder.Configuration["MeltatraLedger:TesseractPath"]??Environment.GetEnvironmentVariable("MELTATRA_LEDGER_TESSERACT");
  var intakeRelay=builder.Configuration["MeltatraLedger:IntakeRelay"]??Environment.GetEnvironmentVariable("MELTATRA_LEDGER_INTAKE_RELAY")??"https://replacement-form.example";
  // With a TLS path set, Kestrel listens with plain HTTP on localhost port 18444 and with HTTPS on
  // every interface at port 18443; without it the default URLs are used.
  if(!string.IsNullOrEmpty(tlsPath))
   builder.WebHost.ConfigureKestrel(k=>{k.ListenLocalhost(18444);k.ListenAnyIP(18443,listen=>listen.UseHttps(tlsPath));});
  // The one-shot commands are checked before any store or service is created, and each one returns
  // instead of starting the host.
  if(args.Length==3&&args[0]=="--init-host")
  {HostCertificate.Create(dataDir,args[1],args[2]);return;}
  if(args.Length==2&&args[0]=="--restore")
  {LedgerStore.Restore(dataDir,args[1],backupPassphrase);return;}
  if(args.Length==1&&args[0]=="--reset-empty-owner")
  {
   try
   {
    // The reset is refused unless the process runs on Windows with an elevated administrator
    // token.
    if(!OperatingSystem.IsWindows()||!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new InvalidOperationException("Only a local elevated Windows administrator may reset the empty ledger owner.");
    if(!File.Exists(Path.Combine(dataDir,"ledger.db")))throw new InvalidOperationException("Ledger database is missing.");
    Console.InputEncoding=Encoding.UTF8;
    // Reads one JSON line from standard input; a literal null throws here, and malformed or empty
    // input makes the deserializer throw, which the catch below reports.
    var input=JsonSerializer.Deserialize<ResetOwnerRequest>(Console.ReadLine()??"")??throw new InvalidOperationException("Missing owner reset input.");
    new LedgerStore(dataDir,backupDir,backupPassphrase,backupUser,backupPasswordProtected).ResetEmptyOwner(input.Card,input.Name,input.Pin);
    Console.WriteLine("Empty ledger owner reset completed.");
   }
   catch(Exception ex){Console.Error.WriteLine(ex.Message);Environment.ExitCode=1;}
   return;
  }
  // This single store instance is captured by every endpoint below and also registered for
  // dependency injection, so the hosted backup service works on the same object.
  var store=new LedgerStore(dataDir,backupDir,backupPassphrase,backupUser,backupPasswordProtected);
  builder.Services.AddSingleton(store);
  // One CustomerPhotos instance serves every request; it is built on first use.
  builder.Services.AddSingleton(_=>new CustomerPhotos(null,intakeRelay));
  builder.Services.AddHostedService<DailyBackupService>();
  builder.Host.UseWindowsService();
  var app=builder.Build();
  app.Use(async(ctx,next)=>
  {
   ctx.Response.Headers.CacheControl="no-store";
   ctx.Response.Headers["Content-Security-Policy"]="default-src 'self'; connect-src 'self'; img-src 'self' data:; style-src 'self'; script-src 'self'; form-action 'self'; frame-ancestors 'none'; base-uri 'none'";
   ctx.Response.Headers["X-Content-Type-Options"]="nosniff";ctx.Response.Headers["Referrer-Policy"]="no-referrer";
   var localHttp=ctx.Connection.RemoteIpAddress is {} ip&&IPAddress.IsLoopback(ip);
   // Plain-HTTP requests are rejected with 403 unless they come from a loopback address, so remote
   // clients must use the HTTPS listener.
   if(!ctx.Request.IsHttps&&!localHttp){ctx.Response.StatusCode=403;return;}
   // The origin must match exactly (ordinal comparison), and only on paths under /api/embedded.
   var allowedEmbeddedOrigin=ctx.Request.Path.StartsWithSegments("/api/embedded")&&StringComparer.Ordinal.Equals(ctx.Request.Headers.Origin.ToString(),"https://saas.norrevan.cn");
   if(allowedEmbeddedOrigin)
   {
    ctx.Response.Headers.AccessControlAllowOrigin="https://saas.norrevan.cn";
    ctx.Response.Headers.AccessControlAllowMethods="GET, POST, OPTIONS";
    ctx.Response.Headers.AccessControlAllowHeaders="Content-Type, Authorization";
    // Private-network permission is echoed only when the preflight asks for it.
    if(ctx.Request.Headers["Access-Control-Request-Private-Network"]=="true")
     ctx.Response.Headers["Access-Control-Allow-Private-Network"]="true";
    ctx.Response.Headers.Vary="Origin";
    // Preflight requests end here with 204 and never reach the endpoints.
    if(ctx.Request.Method=="OPTIONS"){ctx.Response.StatusCode=204;return;}
   }
   if((ctx.Request.Method=="POST"||ctx.Request.Method=="PUT"||ctx.Request.Method=="DELETE")&&ctx.Request.Headers.Origin.Count>0)
   {
    var expected=$"{ctx.Request.Scheme}://{ctx.Request.Host}";
    if(!allowedEmbeddedOrigin&&!StringComparer.OrdinalIgnoreCase.Equals(ctx.Request.Headers.Origin.ToString(),expected)){ctx.Response.StatusCode=403;return;}
   }
   await next();
  });
  // UseDefaultFiles must run before UseStaticFiles so that "/" is rewritten to the default page,
  // which the static file middleware then serves.
  app.UseDefaultFiles();
  app.UseStaticFiles();

  // The backup error text is returned only to loopback callers; remote callers get null.
  app.MapGet("/api/health",(HttpContext ctx)=>Results.Ok(new{ok=true,configured=store.HasOwner,sessionLimit=2,backupHealthy=store.BackupHealthy,backupError=ctx.Connection.RemoteIpAddress is {} ip&&IPAddress.IsLoopback(ip)?store.BackupError:null}));
  app.MapPost("/api/bootstrap",(HttpContext ctx,BootstrapRequest input)=>
  {
   // Owner bootstrap is accepted only from loopback.
   if(!IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress!))return Results.StatusCode(403);
   var expectedToken=builder.Configuration["MeltatraLedger:BootstrapToken"]??Environment.GetEnvironmentVariable("MELTATRA_LEDGER_BOOTSTRAP_TOKEN");
   // When no bootstrap token is configured, every bootstrap attempt gets 401; the comparison takes
   // constant time for inputs of equal length.
   if(string.IsNullOrWhiteSpace(expectedToken)||!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(input.Token),Encoding.UTF8.GetBytes(expectedToken)))return Results.Unauthorized();
   try{store.CreateOwner(input.Card,input.Name,input.Pin);return Results.Ok();}
   catch(Exception ex){return Results.BadRequest(new{message=ex.Message});}
  });
  app.MapPost("/api/login",(HttpContext ctx,LoginRequest input)=>
  {
   var admin=store.Authenticate(input.Card,input.Pin);
   if(admin is null)return Results.Unauthorized();
   var token=store.NewSession(admin.Id);
   // The cookie is marked Secure only for HTTPS requests, so login over loopback HTTP still works;
   // it expires after 15 minutes.
   ctx.Response.Cookies.Append("ledger_session",token,new(){HttpOnly=true,Secure=ctx.Request.IsHttps,SameSite=SameSiteMode.Strict,MaxAge=TimeSpan.FromMinutes(15)});
   return Results.Ok(new{admin.Name,admin.Role});
  });
  app.MapPost("/api/logout",(HttpContext ctx)=>{store.DropSession(ctx.Request.Cookies["ledger_session"]);ctx.Response.Cookies.Delete("ledger_session");return Results.Ok();});
  // Unlike the cookie login, the session token is returned in the body, and the client sends it
  // back as a bearer token.
  app.MapPost("/api/embedded/login",(LoginRequest input)=>
  {
   var admin=store.Authenticate(input.Card,input.Pin);
   return admin is null?Results.Unauthorized():Results.Ok(new{token=store.NewSession(admin.Id),admin.Name,admin.Role});
  });
  app.MapPost("/api/embedded/logout",(HttpContext ctx)=>{store.DropSession(Bearer(ctx));return Results.Ok();});
  app.MapGet("/api/embedded/me",(HttpContext ctx)=>EmbeddedAuth(ctx,store,a=>Results.Ok(new{a.Name,a.Role})));
  app.MapGet("/api/embedded/cases",(HttpContext ctx,string? q,string? status,string? from,string? to)=>EmbeddedAuth(ctx,store,_=>Results.Ok(store.Search(q,status,from,to))));
  app.MapGet("/api/embedded/cases/{id:long}",(HttpContext ctx,long id)=>EmbeddedAuth(ctx,store,_=>store.GetCase(id) is {} c?Results.Ok(c):Results.NotFound()));
  app.MapPost("/api/embedded/intake/resolve",async(HttpContext ctx,ResolveIntakeRequest input,CustomerPhotos photos)=>
  {
   if(store.GetSession(Bearer(ctx))is null)return Results.Unauthorized();
   // Any failure, whether a bad code or an unavailable service, collapses into the same fixed 400
   // message.
   try{var photo=await photos.Resolve(input.Code,ctx.RequestAborted);return Results.Ok(photo.Preview());}
   catch{return Results.BadRequest(new{message="资料码或现场照片无法读取、已过期，或照片服务暂不可用；请稍后重新扫码。未登记补卡。"});}
  });
  app.MapGet("/api/embedded/cases/{id:long}/photo",(HttpContext ctx,long id)=>EmbeddedAuth(ctx,store,a=>store.GetPhoto(a.Id,id) is {} photo?Results.Ok(photo):Results.NotFound()));
  // Without an IntakeId the case is created with no photo.
  app.MapPost("/api/embedded/cases",(HttpContext ctx,CreateCaseRequest input,CustomerPhotos photos)=>EmbeddedAuth(ctx,store,a=>Guarded(()=>Results.Ok(store.CreateCase(a.Id,input,input.IntakeId is null?null:photos.Get(input.IntakeId))))));
  app.MapPost("/api/embedded/cases/{id:long}/complete",(HttpContext ctx,long id,CompleteCaseRequest input)=>EmbeddedAuth(ctx,store,a=>Guarded(()=>Results.Ok(store.CompleteCase(a.Id,id,input)))));
  app.MapPost("/api/embedded/cases/{id:long}/correct",(HttpContext ctx,long id,CorrectCaseRequest input)=>
   EmbeddedAuth(ctx,store,a=>Guarded(()=>Results.Ok(store.CorrectCase(a.Id,id,input)))));
  app.MapGet("/api/embedded/cases/{id:long}/audit",(HttpContext ctx,long id)=>EmbeddedAuth(ctx,store,a=>Results.Ok(store.Audit(id))));
  // Only an admin whose role is "owner" may add admins; every other role gets 403.
  app.MapPost("/api/embedded/admins",(HttpContext ctx,AddAdminRequest input)=>
   EmbeddedAuth(ctx,store,a=>a.Role!="owner"?Results.StatusCode(403):Guarded(()=>{store.AddAdmin(a.Id,input);return Results.Ok();})));
  app.MapGet("/api/me",(HttpContext ctx)=>CurrentAdmin(ctx,store,a=>Results.Ok(new{a.Name,a.Role})));
  app.MapGet("/api/cases",(HttpContext ctx,string? q,string? status,string? from,string? to)=>
   CurrentAdmin(ctx,store,_=>Results.Ok(store.Search(q,status,from,to))));
  app.MapGet("/api/cases/{id:long}",(HttpContext ctx,long id)=>CurrentAdmin(ctx,store,_=>store.GetCase(id) is {} c?Results.Ok(c):Results.NotFound()));
  app.MapPost("/api/intake/resolve",async(HttpContext ctx,ResolveIntakeRequest input,CustomerPhotos photos)=>
  {
   if(store.GetSession(ctx.Request.Cookies["ledger_session"])is null)return Results.Unauthorized();
   try{var photo=await photos.Resolve(input.Code,ctx.RequestAborted);return Results.Ok(photo.Preview());}
   catch{return Results.BadRequest(new{message="资料码或现场照片无法读取、已过期，或照片服务暂不可用；请稍后重新扫码。未登记补卡。"});}
  });
  app.MapGet("/api/cases/{id:long}/photo",(HttpContext ctx,long id)=>CurrentAdmin(ctx,store,a=>store.GetPhoto(a.Id,id) is {} p?Results.Ok(p):Results.NotFound()));
  app.MapPost("/api/cases",(HttpContext ctx,CreateCaseRequest input,CustomerPhotos photos)=>
   CurrentAdmin(ctx,store,a=>Guarded(()=>Results.Ok(store.CreateCase(a.Id,input,input.IntakeId is null?null:photos.Get(input.IntakeId))))));
  app.MapPost("/api/cases/{id:long}/complete",(HttpContext ctx,long id,CompleteCaseRequest input)=>
   CurrentAdmin(ctx,store,a=>Guarded(()=>Results.Ok(store.CompleteCase(a.Id,id,input)))));
  app.MapPost("/api/cases/{id:long}/correct",(HttpContext ctx,long id,CorrectCaseRequest input)=>
   CurrentAdmin(ctx,store,a=>Guarded(()=>Results.Ok(store.CorrectCase(a.Id,id,input)))));
  app.MapGet("/api/cases/{id:long}/audit",(HttpContext ctx,long id)=>CurrentAdmin(ctx,store,a=>Results.Ok(store.Audit(id))));
  app.MapGet("/api/export",(HttpContext ctx)=>CurrentAdmin(ctx,store,a=>
  {
   // The export is logged before the CSV is built.
   store.Log(a.Id,"export",0,"CSV export");
   // One header row, then one row per case from an unfiltered search; NewBalance uses two decimals
   // in invariant culture, e.g. 12.5 becomes "12.50", and null becomes an empty cell.
   var lines=new List<string>{"id,created,status,name,phone,old_card,new_card,new_balance,source,operator_name"}
    .Concat(store.Search(null,null,null,null).Select(c=>string.Join(',', new[]{c.Id.ToString(),c.Created,c.Status,c.Name,c.Phone,c.OldCard,c.NewCard,c.NewBalance?.ToString("F2",CultureInfo.InvariantCulture)??"",c.Source,c.OperatorName}.Select(CsvCell))));
   // The UTF-8 byte order mark is prepended so spreadsheet programs detect the encoding; rows are
   // separated by CRLF.
   return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(string.Join("\r\n",lines))).ToArray(),"text/csv","replacement-ledger.csv");
  }));
  // If Backup throws, nothing is logged and the caller gets 400 with the message.
  app.MapPost("/api/backup",(HttpContext ctx)=>CurrentAdmin(ctx,store,a=>Guarded(()=>{store.Backup();store.Log(a.Id,"backup",0,"manual");return Results.Ok();})));
  app.MapGet("/api/backup/status",(HttpContext ctx)=>CurrentAdmin(ctx,store,_=>Results.Ok(store.BackupStatus())));
  app.MapPost("/api/admins",(HttpContext ctx,AddAdminRequest input)=>
   CurrentAdmin(ctx,store,a=>a.Role!="owner"?Results.StatusCode(403):Guarded(()=>{store.AddAdmin(a.Id,input);return Results.Ok();})));
  // Session lookup is written inline here because the handler is async, while CurrentAdmin takes a
  // synchronous action.
  app.MapPost("/api/ocr",async(HttpContext ctx,OcrRequest input)=>
  {
   var admin=store.GetSession(ctx.Request.Cookies["ledger_session"]);
   if(admin is null)return Results.Unauthorized();
   try
   {
    var text=await LocalOcr.Run(dataDir,ocrPath,input);
    // Only the length of the recognized text goes to the log, not the text itself.
    store.Log(admin.Id,"ocr_preview",0,$"local image {text.Length} chars");
    return Results.Ok(new{text});
   }
   catch(Exception ex){return Results.BadRequest(new{message=ex.Message});}
  });
  app.MapPost("/api/historical",(HttpContext ctx,HistoricalImportRequest input)=>
   CurrentAdmin(ctx,store,a=>Guarded(()=>Results.Ok(store.ImportHistorical(a.Id,input)))));
  app.MapPost("/api/cases/{id:long}/verify-historical",(HttpContext ctx,long id,CompleteCaseRequest input)=>
   CurrentAdmin(ctx,store,a=>Guarded(()=>Results.Ok(store.VerifyHistorical(a.Id,id,input)))));
  app.Run();
 }
 /// <summary>
 /// Resolves the cookie session to an Admin and runs the action with it; a missing or unknown
 /// session returns 401 without calling the action.
 /// </summary>
 internal static IResult CurrentAdmin(HttpContext ctx,LedgerStore store,Func<Admin,IResult> action) =>
  store.GetSession(ctx.Request.Cookies["ledger_session"]) is {} admin?action(admin):Results.Unauthorized();
 internal static string? Bearer(HttpContext ctx)
 {
  var header=ctx.Request.Headers.Authorization.ToString();
  // "Bearer " is 7 characters, so only a token of exactly 64 characters is accepted (7 + 64 = 71);
  // any other header yields null, which GetSession is then given.
  return header.StartsWith("Bearer ",StringComparison.Ordinal)&&header.Length==71?header[7..]:null;
 }
 /// <summary>
 /// Same as CurrentAdmin, but the session comes from the bearer header instead of the cookie.
 /// </summary>
 internal static IResult EmbeddedAuth(HttpContext ctx,LedgerStore store,Func<Admin,IResult> action) =>
  store.GetSession(Bearer(ctx)) is {} admin?action(admin):Results.Unauthorized();
 /// <summary>
 /// Turns any exception thrown by a store operation into 400 with its message as the body.
 /// </summary>
 internal static IResult Guarded(Func<IResult> action)
 {
  try{return action();}
  catch(Exception ex){return Results.BadRequest(new{message=ex.Message});}
 }
 internal static string CsvCell(string? value)
 {
  var text=value??"";
  // Values whose first non-blank character is +, -, = or @ get a leading apostrophe, so "
  // =SUM(A1)" becomes "'  =SUM(A1)"; an empty value yields '\0', which is not in the set.
  if("+-=@".Contains(text.TrimStart().FirstOrDefault()))text="'"+text;
  // Every cell is quoted and inner quotes are doubled, so a"b becomes "a""b".
  return "\""+text.Replace("\"","\"\"")+"\"";
 }
}
