/*
 * Stand-in for coredll.dll, the Windows CE system library, built to libcoredll.so (Mono maps the
 * DllImport name "coredll.dll" to it). Only the functions the program calls:
 *   GetModuleHandleW, LoadIcon  - the tray icon (gsForm); this library holds no icon resources,
 *                                 so LoadIcon finds none and returns NULL.
 *   FindWindow, MoveWindow      - the soft-keyboard button (mgsViewToolbar); a desktop has no such
 *                                 window, so FindWindow returns NULL.
 *   SystemIdleTimerReset        - KeepAlive; each call is counted, coredll_idle_resets() reads it.
 *   NLedSetDevice               - the vibrator (gsForm); each time it is turned on is counted,
 *                                 coredll_vibrations() reads it.
 *   GetSystemPowerStatusEx2     - SmartDisconnector; the power state comes from the environment
 *                                 variable COREDLL_BATTERY: unset means AC power, a number 0..100
 *                                 means running on battery with that charge left.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned char BYTE;
typedef unsigned int DWORD;
typedef int BOOL;

void *GetModuleHandleW(const void *moduleName)
{
	if (moduleName == NULL)
		return dlopen(NULL, RTLD_LAZY);
	return NULL;
}

void *LoadIcon(void *hInstance, DWORD icon)
{
	(void)hInstance;
	(void)icon;
	return NULL;
}

void *FindWindow(const char *className, const char *windowName)
{
	(void)className;
	(void)windowName;
	return NULL;
}

BOOL MoveWindow(void *hwnd, int x, int y, int width, int height, BOOL repaint)
{
	(void)x; (void)y; (void)width; (void)height; (void)repaint;
	return hwnd != NULL;
}

static volatile int idle_resets = 0;

void SystemIdleTimerReset(void)
{
	__sync_fetch_and_add(&idle_resets, 1);
}

int coredll_idle_resets(void)
{
	return idle_resets;
}

typedef struct {
	DWORD LedNum;
	int OffOnBlink;
	int TotalCycleTime, OnTime, OffTime, MetaCycleOn, MetaCycleOff;
} NLED_SETTINGS_INFO;

static volatile int vibrations = 0;

BOOL NLedSetDevice(DWORD deviceId, NLED_SETTINGS_INFO *info)
{
	if (deviceId != 2 || info == NULL)   /* NLED_SETTINGS_INFO_ID */
		return 0;
	if (info->OffOnBlink != 0)
		__sync_fetch_and_add(&vibrations, 1);
	return 1;
}

int coredll_vibrations(void)
{
	return vibrations;
}

typedef struct {
	BYTE ACLineStatus;
	BYTE BatteryFlag;
	BYTE BatteryLifePercent;
	BYTE Reserved1;
	DWORD BatteryLifeTime;
	DWORD BatteryFullLifeTime;
	BYTE Reserved2;
	BYTE BackupBatteryFlag;
	BYTE BackupBatteryLifePercent;
	BYTE Reserved3;
	DWORD BackupBatteryLifeTime;
	DWORD BackupBatteryFullLifeTime;
	DWORD BatteryVoltage;
	DWORD BatteryCurrent;
	DWORD BatteryAverageCurrent;
	DWORD BatteryAverageInterval;
	DWORD BatterymAHourConsumed;
	int BatteryTemperature;
	DWORD BackupBatteryVoltage;
	BYTE BatteryChemistry;
} SYSTEM_POWER_STATUS_EX2;

#define UNKNOWN_TIME 0xFFFFFFFFu

DWORD GetSystemPowerStatusEx2(SYSTEM_POWER_STATUS_EX2 *status, DWORD len, BOOL update)
{
	SYSTEM_POWER_STATUS_EX2 s;
	const char *battery = getenv("COREDLL_BATTERY");
	(void)update;
	if (status == NULL)
		return 0;
	memset(&s, 0, sizeof(s));
	s.BatteryLifeTime = UNKNOWN_TIME;
	s.BatteryFullLifeTime = UNKNOWN_TIME;
	s.BackupBatteryFlag = 0xFF;
	s.BackupBatteryLifePercent = 0xFF;
	s.BackupBatteryLifeTime = UNKNOWN_TIME;
	s.BackupBatteryFullLifeTime = UNKNOWN_TIME;
	if (battery == NULL || battery[0] == '\0') {
		s.ACLineStatus = 1;       /* AC power */
		s.BatteryFlag = 8;        /* charging */
		s.BatteryLifePercent = 100;
	} else {
		int percent = atoi(battery);
		if (percent < 0) percent = 0;
		if (percent > 100) percent = 100;
		s.ACLineStatus = 0;       /* on battery */
		s.BatteryFlag = percent > 66 ? 1 : (percent > 33 ? 0 : (percent > 5 ? 2 : 4));
		s.BatteryLifePercent = (BYTE)percent;
	}
	if (len > sizeof(s))
		len = sizeof(s);
	memcpy(status, &s, len);
	return len;
}
