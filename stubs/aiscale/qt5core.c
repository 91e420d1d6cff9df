/*
 * Stand-in for Qt5Core.dll (the Qt 5 core library the scale SDK needs) as TalraNix.AiScale.Host uses it: the
 * QCoreApplication constructor and QCoreApplication::processEvents, both no-ops here since the SDK stand-in has no
 * event loop. Built as an ELF shared object named Qt5Core.dll. The MSVC-mangled names the host asks for can't be ELF
 * symbols, so they are exported under the names libkernel32.so's GetProcAddress maps them to.
 */

/* ??0QCoreApplication@@QEAA@AEAHPEAPEADH@Z : QCoreApplication::QCoreApplication(int &argc, char **argv, int) */
void __0QCoreApplication__QEAA_AEAHPEAPEADH_Z(void *self, int *argc, char **argv, int flags)
{
    (void)self; (void)argc; (void)argv; (void)flags;
}

/* ?processEvents@QCoreApplication@@SAXV?$QFlags@W4ProcessEventsFlag@QEventLoop@@@@@Z :
   static void QCoreApplication::processEvents(QEventLoop::ProcessEventsFlags) */
void _processEvents_QCoreApplication__SAXV__QFlags_W4ProcessEventsFlag_QEventLoop_____Z(int flags)
{
    (void)flags;
}
