// Stand-in for the PC sync tool's progress type library (IProgress3Lib): the progress sink the
// tool reports a running task to.
namespace IProgress3Lib
{
    public interface IProgress3
    {
        int Aborted();
        int SetStageRange(short Stage, short Min, short Max);
        int SetStageValue(short Stage, short Value);
        int Term();
    }
}
