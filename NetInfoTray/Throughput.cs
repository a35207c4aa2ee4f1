/*
 * Holds one download/upload rate sample; NetPopup draws Down above the graph's centerline and Up
 * below it.
 */
namespace NetInfoTray;

internal readonly record struct Throughput(double Down, double Up);
