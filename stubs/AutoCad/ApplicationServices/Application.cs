// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// the application, its open drawings and the document lock.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application as <see cref="Core.Application"/>, as AutoCAD's other assembly names it.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }

    public sealed class DocumentCollection
    {
        private Document? _active;

        /// <summary>The drawing in front; it is also the one that layouts are worked on in.</summary>
        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                Database.Working = value?.Database;
            }
        }

        /// <summary>A new drawing. Reading the template is AutoCAD's own: the drawing starts as AutoCAD's default one.</summary>
        public Document Add(string templateFileName) => new(this, new Database(true, false));
    }

    public sealed class Document
    {
        private readonly DocumentCollection _manager;

        internal Document(DocumentCollection manager, Database database)
        {
            _manager = manager;
            Database = database;
        }

        public Database Database { get; }
        public Editor Editor { get; } = new();

        public DocumentLock LockDocument() => new();

        public void CloseAndDiscard()
        {
            if (_manager.MdiActiveDocument == this) _manager.MdiActiveDocument = null;
            Database.Dispose();
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }
}
