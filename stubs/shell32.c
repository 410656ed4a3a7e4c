/* Stand-in for shell32.dll's SHChangeNotify off Windows: there is no desktop shell here to tell
   that a shortcut or an association changed, so the notification is dropped.
   Built into libshell32.so by src/OBVAVAN.Installer.csproj. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, const void *item1, const void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}
