/*
 * Contract for statistics records that can produce a copy of themselves.
 */
namespace FenteTro
{
    public interface IStatisticsItem
    {
        IStatisticsItem Copy();
    }
}
