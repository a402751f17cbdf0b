/*
 * Picks a list row template by item type: a GapItem gets GapTemplate and any other item, including
 * null, gets LogRecordTemplate. Both properties start as null, so both must be assigned before the
 * list renders.
 */
using Privelor.Models;
using Microsoft.Maui.Controls;

namespace Privelor.Helpers
{
    public class LogItemTemplateSelector : DataTemplateSelector
    {
        public DataTemplate LogRecordTemplate { get; set; } = null!;
        public DataTemplate GapTemplate { get; set; } = null!;

        protected override DataTemplate OnSelectTemplate(
            object item, BindableObject container)
        {
            // Se for GapItem, retorna sempre GapTemplate
            if (item is GapItem)
                return GapTemplate;

            // Caso contrário (LogRecordItem), retorna LogRecordTemplate
            return LogRecordTemplate;
        }
    }
}
