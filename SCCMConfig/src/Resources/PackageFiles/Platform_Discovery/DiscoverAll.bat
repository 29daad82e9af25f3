@echo off
rem Runs Platform Discovery on this system; given an RCS address, it also sends the result there:
rem DiscoverAll.bat ["<RCS address>"]
setlocal
cd /d "%~dp0"
if "%~1"=="" (
  PlatformDiscovery.exe > PlatformDiscovery.exe.log 2>&1
) else (
  PlatformDiscovery.exe /RCSaddress "%~1" > PlatformDiscovery.exe.log 2>&1
)
exit /b %ERRORLEVEL%
