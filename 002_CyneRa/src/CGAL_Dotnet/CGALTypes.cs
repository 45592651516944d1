// The enums of the CGAL pipeline (CGAL_Controller, CGAL_ThreadJob, CGALHelper).
namespace CGAL_Dotnet
{
    /// <summary>The operations the native CGAL library is asked for.</summary>
    public enum CGALOperationType
    {
        difference,
        intersection,
        union,
        MultiShapeUnion,
        Simplification,
        Fair,
        HoleFix,
        Refine,
        Repair,
        ImportMerge,
        Restruct
    }

    /// <summary>The state of a queued CGAL job.</summary>
    public enum CGALOperationState
    {
        None,
        Error,
        HasCompleted
    }

    /// <summary>Which side allocated an unmanaged pointer, so it is freed the right way.</summary>
    public enum PointerType
    {
        Mesh,
        DotNet,
        CPlusPlus
    }

    /// <summary>The error tokens the native library answers with instead of a mesh.</summary>
    public enum Message
    {
        unknown_op,
        invalid_op,
        invalid_mesh,
        op_failed,
        op_cancelled
    }
}
