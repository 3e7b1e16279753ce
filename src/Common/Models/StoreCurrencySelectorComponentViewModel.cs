/*
 * View model with no members beyond those inherited from BaseViewModel.
 */
using Bratalor.Central.Store.Domain.Checkouts;

namespace Bratalor.Central.Store.Domain.Common.Models;
public class StoreCurrencySelectorComponentViewModel : BaseViewModel
{
}
