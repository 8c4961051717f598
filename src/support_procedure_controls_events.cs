/*
 * Declares test19xx.support_procedure_controls_events, an internal class with no members.
 */
using System.Windows.Controls;
namespace test19xx
{
    class support_procedure_controls_events
    {
    }
}
