/*
 * Holds a fixed set of page file names, mostly administration, subscription, renewal, activity and
 * settings pages, under the name Disabled.
 */
namespace SigortaMasaustu;
internal static class UserOnly
{
     /// <summary>
     /// Lookups ignore case, so "Admin.PHP" matches "admin.php"; entries are bare file names
     /// without paths.
     /// </summary>
     public static readonly HashSet<string> Disabled = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin.php", "admin_customers.php", "admin_policy_view.php", "admin_priority_cards.php",
        "admin_reminders.php", "all_policies.php", "subscription_admin.php", "subscription_requests_admin.php",
        "subscription_request.php", "subscription_expired.php", "dealer_subscription.php", "settings.php",
        "theme30_settings.php", "login_design_settings.php", "login_preview.php", "requests.php", "requests_api.php",
        "request_attachment.php", "renewal_dashboard.php", "renewal_targets.php", "renewal_analysis.php",
        "renewal_alerts.php", "renewal_comparison.php", "renewal_priority.php", "activity_dashboard.php",
        "activity_report.php", "audit_reports.php", "system_test_center.php"
    };
}
