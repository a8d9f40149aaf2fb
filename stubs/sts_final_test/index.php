<?php
// Stand-in for the PHP application's start page.
session_name('SIGORTA_SESSION');
session_start();
if (!isset($_SESSION['user'])) {
    header('Location: login.php');
    exit;
}
?>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>STS Poliçe Takip</title></head><body>
<h1>Hoş geldiniz, <?= htmlspecialchars($_SESSION['user']) ?></h1>
<p><a href="logout.php">Çıkış</a></p>
</body></html>
