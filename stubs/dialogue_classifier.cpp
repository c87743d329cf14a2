// placeholder: replaced by the dialogue classifier stand-in
