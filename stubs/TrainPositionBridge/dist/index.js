// Stand-in for TrainPositionBridge (the Node program the server launches from TrainPositionBridge/dist/index.js), which is not in the tree.
// It says which server port it serves and runs until it is stopped.
const port = process.env.SERVER_PORT || '54781';
console.log('TrainPositionBridge stand-in: serving the multiplayer server on SERVER_PORT ' + port + ' (pid ' + process.pid + ').');
const timer = setInterval(() => {}, 60000);
for (const signal of ['SIGINT', 'SIGTERM']) {
	process.on(signal, () => { console.log('TrainPositionBridge stand-in: stopped by ' + signal + '.'); clearInterval(timer); process.exit(0); });
}
