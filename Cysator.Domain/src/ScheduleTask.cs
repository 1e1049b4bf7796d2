/*
 * Immutable task record holding its hours alongside start and end hours.
 */
namespace Cysator.Domain;

public sealed record ScheduleTask(string Name, decimal Hours, decimal StartHour, decimal EndHour);
