/*
 * Names the four kinds of calendar node: root, project, label and filter.
 */
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;

namespace Pribedex.PrintableCal.Addins.CalendarSources.TodoistSource
{
    public enum CalendarType
    {
        Root,
        Project,
        Label,
        Filter
    }
}
