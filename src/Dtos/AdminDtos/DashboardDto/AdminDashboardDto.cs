using System;
using System.Collections.Generic;
using DataLayer.Dtos.AdminDtos.Earnings;
using DataLayer.Dtos.Dashboard;

namespace DataLayer.Dtos.AdminDtos.DashboardDto
{
    /// <summary>
    /// Billing total summed per country for the top-countries list.
    /// </summary>
    public class ViewTopCountries
    {
        public string Country { get; set; }
        public double SumOfTotalBilling { get; set; }
    }

    /// <summary>
    /// Billing total summed per senior specialist for the top-specialists list.
    /// </summary>
    public class ViewTopSeniorSpecialists
    {
        public int SeniorSpecialistId { get; set; }

        public string SeniorSpecialistName { get; set; }
        public double SumOfTotalBilling { get; set; }
    }

    /// <summary>
    /// One row per country with the count of organization accounts created in the requested period.
    /// </summary>
    public class ViewCountryStats
    {
        public string Country { get; set; }
        public int UserCount { get; set; }
    }

    public class ViewNotificationDto
    {
        public int NotificationId { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Defaults to zero when the query does not set it.
        /// </summary>
        public int UnreadCount { get; set; } = 0;
    }


    public class ViewExceptionDto
    {
        public int ExceptionId { get; set; }
        public string Title { get; set; }
        public string StackTrace { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Aggregate figures sent to the admin dashboard. The list properties are not initialized here,
    /// so each stays null unless the repository fills it.
    /// </summary>
    public class AdminDashboardMetrics
    {
        public int UsersCount { get; set; }
        public int CompletedShipment { get; set; }
        public int InProgressShipment { get; set; }
        public int TotalShipmentCount { get; set; }
        public double TotalRevenue { get; set; }
        public double SumBillingTotalWithVAT { get; set; }
        public double SumShipmentTotalDistance { get; set; }
        public List<ViewTopCountries> TopCountriesByBilling { get; set; }
        public List<ViewTopSeniorSpecialists> SeniorSpecialists { get; set; }
        public List<ViewCountryStats> CountryUserStats { get; set; }
        public List<ViewNotificationDto> Notifications { get; set; }
        public List<ViewExceptionDto> ViewExceptions { get; set; }
        public int TotalExceptions { get; set; }
    }

    /// <summary>
    /// The admin dashboard: subscriber counts for the period and its sections. A section stays null
    /// when its query does not fill it (countryStats and subscriberStats are null for an unknown
    /// period type).
    /// </summary>
    public class ViewDashboardStats
    {
        public int ActiveSubscribers { get; set; }
        public int BlockedSubscribers { get; set; }
        public int ExpiredSubscribers { get; set; }
        public int RenewedSubscribers { get; set; }
        public List<ViewSubscriberStats>? subscriberStats { get; set; }
        public List<ViewCountryStats>? countryStats { get; set; }
        public ViewRevenueStats? revenueStats { get; set; }
        public List<FirmDto>? Organizations { get; set; }
        public GlobalDashboardDto? DashboardDataCounts { get; set; }
    }

    /// <summary>
    /// One organization subscriber with its activity counts for the period.
    /// </summary>
    public class ViewSubscriberStats
    {
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public int PoliceTemplateCount { get; set; }
        public int CoverTemplateCount { get; set; }
        public int MarketingLibraryCount { get; set; }
        public int FinalizedDocumentsCount { get; set; }
    }

    /// <summary>
    /// An organization for the dashboard filter: Label is the firm name; Status is the user's
    /// status, or "Expired"/"Renewed" from the latest payment.
    /// </summary>
    public class FirmDto
    {
        public Guid Id { get; set; }
        public string? Label { get; set; }
        public string Status { get; set; } = string.Empty;
    }
}
