using Oblatix.CyveTor.Server.Controllers.Api.ViewReports;
using Oblatix.CyveTor.Server.Controllers.ViewReports.Reports.Planning;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportReportCategoriesModel(PersonalReportMailDayTopCategoryModel? CurrentDayTopCategory, PersonalReportMailDayTopCategoryModel? PreviousDayTopCategory);
