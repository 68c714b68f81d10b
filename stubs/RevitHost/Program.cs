// The example that plays Revit's part at start-up, against the Revit API stand-in: it reads the add-in
// manifest, loads the assembly it names, creates the application class and calls OnStartup. Here the
// licence stand-in refuses, so it prints Failed.
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string manifestPath = Path.Combine(AppContext.BaseDirectory, "ZenteVel.addin");
XElement addIn = XDocument.Load(manifestPath).Root.Element("AddIn");
Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, addIn.Element("Assembly").Value));
IExternalApplication application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
UIControlledApplication controlledApplication = new UIControlledApplication(new ControlledApplication("2024"), new AddInId(new Guid(addIn.Element("AddInId").Value)));
Console.WriteLine(addIn.Element("Name").Value + " OnStartup: " + application.OnStartup(controlledApplication));
