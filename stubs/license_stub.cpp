// placeholder: replaced by the licence stand-in
