// Stand-in du serveur CymeDor Remote, qui ne peut pas être obtenu ici : le hub de
// signalisation et les fichiers de mise à jour, servis depuis le dossier de l'exécutable
// quelle que soit la façon dont il est démarré.
using BraneRo.Serveur;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSignalR();

var app = builder.Build();
app.UseStaticFiles();
app.MapHub<SignalingHub>("/hub/signaling");
app.Run();
