// A stand-in for the host's API (Revit): placeholder until the stand-in is written.
namespace Autodesk.Revit.DB { }
