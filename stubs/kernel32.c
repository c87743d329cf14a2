/* placeholder: replaced by the kernel32 stand-in */
