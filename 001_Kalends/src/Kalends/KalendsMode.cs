/*
 * Lists the display layouts the calendar view can switch between.
 */
namespace Kalends;

public enum KalendsMode { Day, Week, Month, Year, Agenda }
