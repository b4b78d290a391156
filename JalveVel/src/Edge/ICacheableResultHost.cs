/*
 * A cache of study results keyed by an integer hash, with a try-get lookup, a setter and a
 * clear-all method.
 */
namespace JalveVel.Edge
{
    public interface ICacheableResultHost
    {
        bool TryGetStudyResult(int studyHashKey, out ICacheableResult studyResult);
        void SetStudyResult(int studyHashKey, ICacheableResult studyResult);
        void ClearStudyResults();
    }
}
