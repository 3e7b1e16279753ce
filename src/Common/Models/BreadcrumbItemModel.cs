/*
 * Holds the display text and link target of one breadcrumb entry.
 */
namespace Bratalor.Central.Store.Domain.Common.Models;

public class BreadcrumbItemModel
{
    public string Text { get; set; }

    public string Url { get; set; }
}
