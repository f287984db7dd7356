/*
 * Declares a view model with no members beyond those it inherits from ViewModelBase.
 */
using EVSAREL.Presentation.ViewModels.Base;

namespace EVSAREL.Presentation.ViewModels.Dashboard;

public sealed class DashboardViewModel : ViewModelBase
{
}
