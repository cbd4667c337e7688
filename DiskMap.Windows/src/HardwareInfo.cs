/*
 * Immutable record carrying the CPU name, CPU load percentage, RAM and GPU strings.
 */
namespace DiskMap.Windows;

public sealed record HardwareInfo(string Cpu, int CpuLoadPercent, string Ram, string Gpu);
