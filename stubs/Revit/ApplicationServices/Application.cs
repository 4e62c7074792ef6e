// Stand-in for Revit (the host), which can't be had here: the application's settings, events and
// documents. Revit's own files can't be read here: a file opens as what this stand-in saved in it.
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    public string VersionNumber => ControlledApplication.HostVersion;
    public string SubVersionNumber => ControlledApplication.HostSubVersion;
    public string SharedParametersFilename { get; set; } = string.Empty;
    public string FamilyTemplatePath { get; set; } = string.Empty;
    // Revit's smallest curve length, in feet (1/256 inch, its fixed tolerance).
    public double ShortCurveTolerance => 1.0 / 256 / 12;
    public Autodesk.Revit.Creation.Application Create { get; } = new();

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
    public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
    public event EventHandler<FailuresProcessingEventArgs>? FailuresProcessing;

    // The material library is Revit's own and is not here.
    public IList<DB.Visual.Asset> GetAssets(DB.Visual.AssetType assetType) => [];

    // The shared parameter file named in the settings, or null when none is named or it is missing.
    public DefinitionFile? OpenSharedParameterFile() =>
        SharedParametersFilename.Length > 0 && File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;

    // A file this stand-in saved opens as what was saved (see Document.SaveAs).
    public Document OpenDocumentFile(string fileName)
    {
        var document = Document.Open(Existing(fileName));
        document.Application = this;
        return document;
    }
    public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions) => OpenDocumentFile(modelPath.UserVisiblePath);
    public Document NewFamilyDocument(string templateFileName) { Existing(templateFileName); return NewDocument(string.Empty, true); }
    public Document NewProjectDocument(string templateFileName) { Existing(templateFileName); return NewDocument(string.Empty, false); }

    private static string Existing(string path) =>
        File.Exists(path) ? path : throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + path);

    internal Document NewDocument(string path, bool family) => new()
    {
        Application = this, PathName = path, IsFamilyDocument = family,
        Title = path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : family ? "Family1" : "Project1"
    };

    internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
    internal void RaiseDocumentClosing(Document document) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(document));
    internal void RaiseFailuresProcessing(FailuresProcessingEventArgs args) => FailuresProcessing?.Invoke(this, args);
}

public partial class ControlledApplication
{
    internal const string HostVersion = "2025", HostSubVersion = "2025.4";
    public string VersionNumber => HostVersion;
    public string SubVersionNumber => HostSubVersion;
    public LanguageType Language { get; set; } = LanguageType.English_USA;
}

public enum LanguageType { Unknown = -1, English_USA = 0, German, Spanish, French, Italian, Dutch, Chinese_Simplified, Chinese_Traditional, Japanese, Korean, Russian, Czech, Polish, Hungarian, Brazilian_Portuguese, English_GB }
