/*
 * Contract for loading the dashboard statistics in one call.
 */
using SyteLix.Data.Dto;

public interface IHomeRepository
{
    Task<DashboardStatsDto> GetDashboardAsync();
}
