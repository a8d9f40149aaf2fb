<?php
// Stand-in for the PHP application's logout page.
session_name('SIGORTA_SESSION');
session_start();
session_destroy();
header('Location: login.php');
