1.0.0|http://www.vendor.example/downloads/TunerFreeMCE.msi
