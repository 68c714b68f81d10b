/*
 * Checks that OnStartup, when the licence check refuses as it does under test, returns Failed and
 * leaves nothing behind: no ribbon panel, dock pane, updater, event subscription or static
 * application instance.
 */
using System;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ZenteVel.RevitPlugin.Tests
{
    public class StartupTests
    {
        [Fact]
        public void OnStartup_LicenceRefused_FailsAndRegistersNothing()
        {
            ControlledApplication controlledApplication = new ControlledApplication("2024");
            UIControlledApplication application = new UIControlledApplication(controlledApplication, new AddInId(Guid.NewGuid()));
            ZenteVelExternalApp app = new ZenteVelExternalApp();

            Assert.Equal(Result.Failed, app.OnStartup(application));

            Assert.Empty(application.GetRibbonPanels());
            // A null dock pane id means the pane was never registered.
            Assert.Null(typeof(ZenteVelExternalApp).GetField("m_DockablePaneId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app));
            Assert.False(UpdaterRegistry.IsUpdaterRegistered(new UpdaterId(application.ActiveAddInId, new Guid("C2E56A9B-E128-458E-8F9F-5992FCD74413"))));
            // An event with no subscribers has a null delegate field, so null here means the
            // plug-in hooked none of these document events.
            foreach (string name in new[] { "DocumentOpened", "DocumentClosing", "DocumentSavingAs", "LinkedResourceOpening", "DocumentChanged" })
                Assert.Null(typeof(ControlledApplication).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controlledApplication));
            Assert.Null(typeof(UIControlledApplication).GetField("ViewActivated", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(application));
            Assert.Null(typeof(ZenteVelExternalApp).GetField("s_applicationInstance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
    }
}
