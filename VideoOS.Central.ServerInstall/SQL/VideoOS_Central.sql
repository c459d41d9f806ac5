/* Objects of the product database. The server creates its own tables (ALARMS, EVENTS, STATUS,
   BOOKMARKS) when it starts, so this script holds none: it only checks that the new database answers. */
SELECT 1
