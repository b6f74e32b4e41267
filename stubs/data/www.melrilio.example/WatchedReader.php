EastEnders
Top Gear
Not In The Guide
