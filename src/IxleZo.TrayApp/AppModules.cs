using IxleZo.Abstractions;
using IxleZo.PortalAuth;
using IxleZo.Tray;
using IxleZo.Updates;

namespace IxleZo;

static class AppModules
{
    public static IReadOnlyList<IAppModule> Create()
        =>
        [
            new TrayModule(),
            new PortalAuthModule(),
            new UpdatesModule(),
        ];
}
