// Stands in for the SolidWorks interop assembly: only the members that SwCal calls.
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        bool Visible { get; set; }
        string RevisionNumber();
        void SetUserPreferenceToggle(int preference, bool on);
        IModelDoc2 LoadFile4(string path, string arguments, object importData, ref int errors);
        void CloseDoc(string title);
        void ExitApp();
    }

    public interface IModelDoc2
    {
        string GetTitle();
        /// <summary>The document type: 1 for a part, 2 for an assembly.</summary>
        int GetType();
        IModelDocExtension Extension { get; }
    }

    public interface IModelDocExtension
    {
        object CreateMassProperty2();
    }

    public interface IPartDoc
    {
        object GetBodies2(int bodyType, bool visibleOnly);
    }

    public interface IBody2
    {
        int GetFaceCount();
        int GetEdgeCount();
        IDiagnoseResult Diagnose();
        object GetFaces();
    }

    public interface IDiagnoseResult
    {
        int GetGapsCount();
    }

    public interface IFace2
    {
        object Check { get; }
    }

    public interface IFaultEntity
    {
        int Count { get; }
    }

    public interface IMassProperty2
    {
        bool UseSystemUnits { get; set; }
        double Volume { get; }
        double SurfaceArea { get; }
    }
}
