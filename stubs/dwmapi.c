/* Stand-in for Windows' dwmapi.dll: X11 has no DWM window attributes, so every request is
   refused with E_NOTIMPL. */
int DwmSetWindowAttribute(void *window, int attribute, const void *data, int size)
{
    (void)window; (void)attribute; (void)data; (void)size;
    return (int)0x80004001;
}
