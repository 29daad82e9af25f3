@echo off
rem Configures Intel AMT with a profile from this package:
rem Configure.bat "<profile>" "<SCCM version>" <machine> "<management point>" <site code>
setlocal
cd /d "%~dp0"
set MP=%~4
if "%MP%"=="" set MP=%DEFAULTMP%
set SITE=%~5
if "%SITE%"=="" set SITE=%DEFAULTSiteCode%
echo Configuring %~3 (%~2, site %SITE%, management point %MP%) >> Configure.log
ACUConfig.exe /Output File Configure.log ConfigAMT "%~1" /DecryptionPassword %_DecryptionPassword%
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
