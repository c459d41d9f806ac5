/* Creates the product database, named as CentralConstants.DbDataBaseName. Runs against master. */
CREATE DATABASE VideoOS_Central
