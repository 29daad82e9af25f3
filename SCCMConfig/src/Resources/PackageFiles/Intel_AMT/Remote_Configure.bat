@echo off
rem Asks the RCS to configure Intel AMT with one of its profiles:
rem Remote_Configure.bat "<RCS address>" "<profile name>" "<SCCM version>" <machine> "<management point>" <site code>
setlocal
cd /d "%~dp0"
set MP=%~5
if "%MP%"=="" set MP=%DEFAULTMP%
set SITE=%~6
if "%SITE%"=="" set SITE=%DEFAULTSiteCode%
echo Configuring %~4 through %~1 (%~3, site %SITE%, management point %MP%) >> Remote_Configure.log
ACUConfig.exe /Output File Remote_Configure.log ConfigViaRCSOnly "%~1" "%~2"
set RC=%ERRORLEVEL%
for %%c in (%_ACUSuccesCodes%) do if "%RC%"=="%%c" exit /b 0
exit /b %RC%
